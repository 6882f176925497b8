using CN.AspNetCore.Utility;
using CN.AspNetCore.Utility.Jwt;
using Microsoft.AspNetCore.Builder;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using ZYProcess_Renletia_PU_Verify_N;

// Builds the web host. JWT options bind from the JWTTokenOptions section, and PBDbContext uses the
// Default SQLite connection. Generic repositories and the JWT service are registered, the schema
// is created, and four endpoints are mapped whose string parameters bind from the query string.
// The connection string is read through the service provider and from app.Configuration after
// Build, so settings added to the host later still reach both the context and CommonExtend.
var builder = WebApplication.CreateBuilder(args);

builder.Services.Configure<JWTTokenOptions>(builder.Configuration.GetSection(nameof(JWTTokenOptions)));
builder.Services.AddDbContext<PBDbContext>((sp, options) => options.UseSqlite(sp.GetRequiredService<IConfiguration>().GetConnectionString("Default")));
// Repositories take DbContext in their constructor, so this gives them the same scoped PBDbContext
// instance the request already uses.
builder.Services.AddScoped<DbContext>(sp => sp.GetRequiredService<PBDbContext>());
builder.Services.AddScoped(typeof(IRepository<,>), typeof(EfCoreRepository<,>));
builder.Services.AddScoped<IJWTService, JWTService>();

var app = builder.Build();

//ExecSql_I 与仓储使用同一数据库
CommonExtend.ConnectionString = app.Configuration.GetConnectionString("Default");
using (var scope = app.Services.CreateScope())
{
    // EnsureCreated builds the tables from the model only when the database has none; it applies
    // no migrations and leaves existing tables unchanged.
    scope.ServiceProvider.GetRequiredService<PBDbContext>().Database.EnsureCreated();
}

app.MapPost("/api/JWT/Login", (IJWTService jwtService, string strOperCode, string strPassword) => jwtService.Login(strOperCode, strPassword));
app.MapPost("/api/JWT/RefreshToken", (IJWTService jwtService, string strToken) => jwtService.RefreshToken(strToken));
app.MapGet("/api/JWT/IsCanLogin", (IJWTService jwtService) => jwtService.IsCanLogin());
app.MapPost("/api/JWT/E", (IJWTService jwtService, string strOrg) => jwtService.E(strOrg));

app.Run();
