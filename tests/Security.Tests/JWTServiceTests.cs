/*
 * Integration tests start the real Program through WebApplicationFactory and call the four JWT
 * endpoints over HTTP. xUnit builds a new class instance per test, so the constructor and Dispose
 * give each test its own temporary SQLite file and host. Helpers seed rows and read stored state
 * back, each through a fresh scoped PBDbContext, so checks see what the service committed to the
 * file.
 */
using CN.AspNetCore.Utility.Jwt;
using CN.ZYProcess.Renletia.Domain.PBs;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;
using System;
using System.IdentityModel.Tokens.Jwt;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Xunit;
using ZYProcess_Renletia_PU_Verify_N;

namespace Security.Tests
{
    /// <summary>
    /// 经程序自身的启动（WebApplicationFactory）测试 IJWTService 的四个接口，每个测试使用新的 SQLite 文件
    /// </summary>
    public class JWTServiceTests : IDisposable
    {
        /// <summary>
        /// A GUID name keeps each test's file apart; the file is created when EnsureCreated runs at
        /// host startup.
        /// </summary>
        private readonly string _strDbPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");
        private readonly WebApplicationFactory<Program> _factory;
        private readonly HttpClient _client;

        public JWTServiceTests()
        {
            // Overrides the Default connection string so both PBDbContext and
            // CommonExtend.ConnectionString point at the temporary file.
            _factory = new WebApplicationFactory<Program>().WithWebHostBuilder(b => b.UseSetting("ConnectionStrings:Default", $"Data Source={_strDbPath}"));
            // Creating the client starts the host, which runs EnsureCreated on the new file.
            _client = _factory.CreateClient();
        }

        public void Dispose()
        {
            // Disposing the factory stops the host before the temporary database file is removed.
            _factory.Dispose();
            File.Delete(_strDbPath);
        }

        /// <summary>
        /// Seeds an operator with password 123, an account whose CACCCODE equals the operator code,
        /// and a staff row whose ISTID 7 matches the account. On the fresh file the account gets
        /// IACCID 1.
        /// </summary>
        private void AddOperator(string strOperCode)
        {
            using var scope = _factory.Services.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<PBDbContext>();
            db.PB_OPERATOR.Add(new PB_OPERATOR { COPERCODE = strOperCode, COPERNAME = "演示", IOPERTYPE = 1, CPASWORD = "123", IOPERDEL = 0 });
            db.PB_ACCOUNT.Add(new PB_ACCOUNT { CACCCODE = strOperCode, CACCNAME = "演示帐套", ISTID = 7, ISTSTOP = 0, DHTDATE_E_L = new DateTime(2027, 6, 30) });
            db.PB_STAFF.Add(new PB_STAFF { ISTID = 7, CSTCODE = "S007", CSTNAME = "张三", ISTSTOP = 0 });
            db.SaveChanges();
        }

        /// <summary>
        /// Posts with no body, since every endpoint parameter travels in the query string, and
        /// parses the reply as untyped JSON.
        /// </summary>
        private async Task<JsonElement> Post(string strUrl)
        {
            var response = await _client.PostAsync(strUrl, null);
            return await response.Content.ReadFromJsonAsync<JsonElement>();
        }

        private string GetRequestToken(string strOperCode)
        {
            using var scope = _factory.Services.CreateScope();
            // Single throws if the code is missing or appears twice, which fails the calling test.
            return scope.ServiceProvider.GetRequiredService<PBDbContext>().PB_OPERATOR.AsNoTracking().Single(x => x.COPERCODE == strOperCode).requesttoken;
        }

        [Fact]
        public async Task Login()
        {
            AddOperator("demo");

            var result = await Post("/api/JWT/Login?strOperCode=demo&strPassword=123");
            Assert.Equal(200, result.GetProperty("code").GetInt32());
            // Property names are camel case because the minimal API serializes the Tokens result
            // with web JSON defaults.
            var strToken = result.GetProperty("data").GetProperty("accessToken").GetProperty("tokenContent").GetString();
            var token = new JwtSecurityTokenHandler().ReadJwtToken(strToken);
            Assert.Equal("demo", token.Claims.Single(x => x.Type == "COPERCODE").Value);
            // IACCID is 1 because the seeded account is the first row in the fresh database.
            Assert.Equal("1", token.Claims.Single(x => x.Type == "IACCID").Value);
            // The expiry claim is expected as a bare yyyy-MM-dd date with no time part.
            Assert.Equal("2027-06-30", token.Claims.Single(x => x.Type == "DHTDATE_E_L").Value);
            Assert.Equal("S007", token.Claims.Single(x => x.Type == "CSTCODE").Value);
            Assert.Equal("张三", token.Claims.Single(x => x.Type == "CSTNAME").Value);
            // userInfo is JSON text and must not contain the password column.
            Assert.DoesNotContain("CPASWORD", result.GetProperty("data").GetProperty("userInfo").GetString());
            Assert.Equal("Bearer " + strToken, GetRequestToken("demo"));

            //再次登录：读回已写入的 updatetime 后再次写入
            result = await Post("/api/JWT/Login?strOperCode=demo&strPassword=123");
            Assert.Equal(200, result.GetProperty("code").GetInt32());

            //密码错误不能登录
            result = await Post("/api/JWT/Login?strOperCode=demo&strPassword=it's");
            // The password here contains a quote character and must be refused. The failure comes
            // back as code 500 with the login message inside a JSON body, not as an HTTP error.
            Assert.Equal(500, result.GetProperty("code").GetInt32());
            Assert.Equal("用户名或密码错误，无法登录，请重新输入！", result.GetProperty("message").GetString());
        }

        [Fact]
        public async Task RefreshToken()
        {
            AddOperator("demo");
            var tokens = (await Post("/api/JWT/Login?strOperCode=demo&strPassword=123")).GetProperty("data");

            // The refresh token is sent with the Bearer prefix and escaped, so the space and token
            // characters survive in the query string.
            var result = await Post("/api/JWT/RefreshToken?strToken=" + Uri.EscapeDataString("Bearer " + tokens.GetProperty("refreshToken").GetProperty("tokenContent").GetString()));
            Assert.Equal(200, result.GetProperty("code").GetInt32());
            // Validation uses the options the host bound. ValidateToken throws on a wrong issuer,
            // access audience, key or an expired token, which fails the test.
            var options = _factory.Services.GetRequiredService<IOptions<JWTTokenOptions>>().Value;
            new JwtSecurityTokenHandler().ValidateToken(result.GetProperty("data").GetProperty("tokenContent").GetString(), new TokenValidationParameters
            {
                ValidIssuer = options.Issuer,
                ValidAudience = options.AccessTokenAudience,
                IssuerSigningKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(options.SecurityKey))
            }, out _);

            //访问Token（含刷新得到的）不能当刷新Token用
            var response = await _client.PostAsync("/api/JWT/RefreshToken?strToken=" + Uri.EscapeDataString("Bearer " + result.GetProperty("data").GetProperty("tokenContent").GetString()), null);
            // Rejection here is checked by HTTP status alone, not by a code field in the body.
            Assert.NotEqual(HttpStatusCode.OK, response.StatusCode);
        }

        [Fact]
        public async Task IsCanLogin()
        {
            string strFilePath = AppDomain.CurrentDomain.BaseDirectory + "Licence/licence.config";
            // A licence file left over from an interrupted run would fail this first check.
            Assert.False(File.Exists(strFilePath));
            var result = await _client.GetFromJsonAsync<string[]>("/api/JWT/IsCanLogin");
            Assert.Equal("未检测到授权信息。", result[0]);

            //非厂商的授权文件仍被拒绝
            Directory.CreateDirectory(Path.GetDirectoryName(strFilePath));
            // Writes a fixed byte string as the licence file; the stub cipher uses a fresh random
            // key, so the service must still reject it.
            File.WriteAllBytes(strFilePath, Convert.FromBase64String("SWLRavh4b1QSWLRavh4b1Q=="));
            try
            {
                result = await _client.GetFromJsonAsync<string[]>("/api/JWT/IsCanLogin");
                Assert.NotEqual("", result[0]);
                // A rejection shows as a message in the first entry and an empty string in every
                // later entry.
                Assert.All(result.Skip(1), x => Assert.Equal("", x));
            }
            finally
            {
                // Removing the file in finally keeps a failed assert from leaving it behind for
                // the next run's first check.
                File.Delete(strFilePath);
            }
        }

        [Fact]
        public async Task E()
        {
            //OpenSSL 的 DES-CBC：密钥 1020304050607080，向量 0102030405060708
            var response = await _client.PostAsync("/api/JWT/E?strOrg=abc", null);
            // The body is compared as plain text, so E returns a bare base64 string rather than an
            // ApiResult. "abc" pads to one 8-byte DES block, which gives 12 base64 characters.
            Assert.Equal("SWLRavh4b1Q=", await response.Content.ReadAsStringAsync());
        }
    }
}
