using CN.AspNetCore.Utility.Jwt;
using System.Threading.Tasks;

namespace ZYProcess_Renletia_PU_Verify_N
{
    /// <summary>
    /// Login returns an access and refresh token pair, while RefreshToken returns only a new access
    /// token. IsCanLogin puts any failure text in element 0.
    /// </summary>
    public interface IJWTService
    {
        /// <summary>
        /// 登录获取TOKEN
        /// </summary>
        /// <param name="strOperCode"></param>
        /// <param name="strPassword"></param>
        /// <returns></returns>
        Task<CN.AspNetCore.Utility.ApiResult<Tokens>> Login(string strOperCode, string strPassword);
        /// <summary>
        /// TOKEN刷新
        /// </summary>
        /// <param name="strToken">刷新Token</param>
        /// <returns></returns>
        Task<CN.AspNetCore.Utility.ApiResult<Token>> RefreshToken(string strToken);
        /// <summary>
        /// 验证是否可以登录
        /// </summary>
        /// <returns></returns>
        string[] IsCanLogin();
        /// <summary>
        /// 加密
        /// </summary>
        /// <param name="strOrg"></param>
        /// <returns></returns>
        string E(string strOrg);
    }
}
