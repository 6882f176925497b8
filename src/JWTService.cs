/*
 * Issues and refreshes HMAC-SHA256-signed JWTs for operators, and checks an encrypted local
 * licence file. Login selects operators by code and password, joins accounts whose account code
 * equals the operator code, and left-joins staff. SetLoginInfo then turns the first row into
 * claims, and CreateTokens signs an access token and a refresh token with the same claims but
 * different audiences and lifetimes. RefreshToken validates a Bearer refresh token and reissues
 * only an access token from its claims. IsCanLogin decrypts the licence file in two stages, parses
 * it as XML and checks hardware, system name and expiry, reporting any failure as text instead of
 * throwing.
 */
using CN.AspNetCore.Utility;
using CN.AspNetCore.Utility.Hardware;
using CN.AspNetCore.Utility.Jwt;
using CN.ZYProcess.Renletia.Domain.PBs;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json.Linq;
using System;
using System.Data;
using System.IdentityModel.Tokens.Jwt;
using System.IO;
using System.Linq;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Volo.Abp.Domain.Repositories;

namespace ZYProcess_Renletia_PU_Verify_N
{
    public class JWTService : IJWTService
    {
        /// <summary>
        /// Snapshot of the options taken once in the constructor, so option changes after
        /// construction are not seen by this instance.
        /// </summary>
        private readonly JWTTokenOptions _jWTTokenOptions;
        private readonly IRepository<PB_OPERATOR, Int32> _operatorDal;        
        private readonly IRepository<PB_ACCOUNT, Int32> _accountDal;        
        private readonly IRepository<PB_STAFF, Int32> _staffDal;
        /// <summary>
        /// Holds the text of the last cryptographic or I/O exception caught by DF or EF; those
        /// methods return an empty string or false instead of throwing.
        /// </summary>
        private string m_sErrorNote = "";

        public JWTService(IOptionsMonitor<JWTTokenOptions> jWTTokenOptions, IRepository<PB_OPERATOR, Int32> operatorDal, IRepository<PB_ACCOUNT, Int32> accountDal, IRepository<PB_STAFF, Int32> staffDal)
        {
            _jWTTokenOptions = jWTTokenOptions.CurrentValue;
            _operatorDal = operatorDal;
            _accountDal = accountDal;
            _staffDal = staffDal;
        }

        /// <summary>
        /// Used by RefreshToken, which reissues only the access token and leaves the caller's
        /// refresh token as it is.
        /// </summary>
        private Token CreateAccessToken(Claim[] claims)
        {
            return CreateToken(claims, TokenType.AccessToken);
        }

        /// <summary>
        /// Both tokens carry identical claims; they differ only in audience and lifetime, chosen
        /// inside CreateToken.
        /// </summary>
        private Tokens CreateTokens(Claim[] claims)
        {
            return new Tokens { AccessToken = CreateToken(claims, TokenType.AccessToken), RefreshToken = CreateToken(claims, TokenType.RefreshToken) };
        }

        private Token CreateToken(Claim[] claims, TokenType tokenType)
        {
            var beginTime = DateTime.Now;

            // Lifetime depends on the token type. For example, with AccessTokenExpiresMinutes =
            // 30, a token issued at 10:00 gets expires = 10:30, and that same value is returned in
            // Token.Expires.
            var expires = beginTime.Add(TimeSpan.FromMinutes(tokenType.Equals(TokenType.AccessToken) ? _jWTTokenOptions.AccessTokenExpiresMinutes : _jWTTokenOptions.RefreshTokenExpiresMinutes));

            // notBefore is the issue moment, so the token is valid at once. Validation in
            // RefreshToken accepts it only with this issuer and the refresh audience, signed by
            // the same SecurityKey.
            var token = new JwtSecurityToken(

                issuer: _jWTTokenOptions.Issuer,

                audience: tokenType.Equals(TokenType.AccessToken) ? _jWTTokenOptions.AccessTokenAudience : _jWTTokenOptions.RefreshTokenAudience,

                claims: claims,

                notBefore: beginTime,

                expires: expires,

                signingCredentials: new SigningCredentials(new SymmetricSecurityKey(Encoding.UTF8.GetBytes(_jWTTokenOptions.SecurityKey)), SecurityAlgorithms.HmacSha256)

            );

            return new Token { TokenContent = new JwtSecurityTokenHandler().WriteToken(token), Expires = expires };
        }

        public virtual async Task<ApiResult<Tokens>> Login(string strOperCode, string strPassword)
        {
            // The operator filter is a deferred query. It is reused below both in the join and
            // again to confirm the operator row before the update.
            var data = await _operatorDal.GetQueryableAsync();
            data = data.Where(x => x.COPERCODE == strOperCode && x.CPASWORD == strPassword);
            var accountDal = await _accountDal.GetQueryableAsync();
            var staffDal = await _staffDal.GetQueryableAsync();
            // Only accounts whose CACCCODE equals the operator code match. The staff join is a
            // left join, so a missing staff row still yields a result, with the staff fields
            // empty.
            var query = (from m in accountDal join n in data on new { CACCCODE = m.CACCCODE } equals new { CACCCODE = n.COPERCODE } join s in staffDal on m.ISTID equals s.ISTID into staffs from s in staffs.DefaultIfEmpty() select new { n.IOPERID, n.COPERCODE, n.COPERNAME, n.IOPERTYPE, n.IOPERDEL, m.ISTID, s.CSTCODE, s.CSTNAME, m.CACCCODE, m.CACCNAME, m.ISTSTOP, m.IACCID, m.DHTDATE_E_L }).ToList();
            if (query.Count > 0)
            {
                // Only the first joined row is used, both here and in SetLoginInfo, when several
                // accounts match.
                var operatorlist = data.Where(x => x.IOPERID == query[0].IOPERID).ToList();
                var result = CommonExtend.GetResult(() => SetLoginInfo(JArray.FromObject(query).ToJson(), strOperCode, strPassword, false));
                // result.data is non-null only when SetLoginInfo built tokens, so a failed login
                // never writes a token back.
                if (operatorlist.Count > 0 && result.data != null)
                {
                    // Stores the access token with its "Bearer " prefix. Single quotes are doubled
                    // so the value stays inside the quoted SQL literal.
                    CommonExtend.ExecSql_I($"update [PB_OPERATOR] set updatetime='{DateTime.Now}',requesttoken='{("Bearer " + result.data.AccessToken.TokenContent).Replace("'", "''")}' where IOPERID={query[0].IOPERID}");
                }

                return result;
            }
            else
            {
                // An empty array makes SetLoginInfo raise its wrong-credentials message, so
                // failure comes back as the same ApiResult shape with code 500.
                return CommonExtend.GetResult(() => SetLoginInfo(@"[]", strOperCode, strPassword, false));
            }
        }

        /// <summary>
        /// Any exception, including a conversion failure on a field, is turned into code 500 with
        /// the exception message, instead of propagating to Login.
        /// </summary>
        private ApiResult<Tokens> SetLoginInfo(string strUserInfo, string strOperCode, string strPassword,bool blnAuto)
        {
            try
            {
                var jarray = JArray.Parse(strUserInfo);
                string record = "";

                // The exception thrown here is caught by this method's own catch and becomes the
                // code 500 message.
                if (jarray == null || jarray.Count <= 0)
                {
                    throw new Exception("用户名或密码错误，无法登录，请重新输入！");
                }
       
                long iOperid = Convert.ToInt64(jarray[0]["IOPERID"]);//操作员ID
                string cOpercode = (jarray[0]["COPERCODE"] ?? "").ToString();//操作员编码
                string cOpername = (jarray[0]["COPERNAME"] ?? "").ToString();//操作员姓名
                int iOpertype = Convert.ToInt32(jarray[0]["IOPERTYPE"]);//操作员类型(1超级操作员，2高级操作员，3一般操作员)
                int iOperdel = Convert.ToInt32(jarray[0]["IOPERDEL"]);//删除标志
                long iStid = Convert.ToInt32(jarray[0]["ISTID"]);//职员ID
                string cStcode = (jarray[0]["CSTCODE"]??"").ToString();//工号
                string cStname = (jarray[0]["CSTNAME"] ?? "").ToString();//职员姓名
                int iStStop = Convert.ToInt32(jarray[0]["ISTSTOP"]);//是否停用 1是 0 否
                int iAccid = Convert.ToInt32(jarray[0]["IACCID"]);//帐套编码
                string cAccname = (jarray[0]["CACCNAME"] ?? "").ToString();//帐套姓名
                string dHtDate_E_L = (jarray[0]["DHTDATE_E_L"] ?? "").ToString(); //到期日期
                // A present expiry value is normalised to yyyy-MM-dd before it goes into a claim;
                // a missing one stays an empty string.
                if (!string.IsNullOrEmpty(dHtDate_E_L))
                {
                    dHtDate_E_L = Convert.ToDateTime(jarray[0]["DHTDATE_E_L"]).ToString("yyyy-MM-dd");
                }
                // The Role claim is "Admin" only when IOPERTYPE is 1, and "User" otherwise. The
                // operator id appears twice, as NameIdentifier and under its own field name.
                var claims = new[]
                {
                    new Claim(ClaimTypes.NameIdentifier, iOperid.ToString()),
                    new Claim(ClaimTypes.Role, iOpertype==1? "Admin" : "User"),
                    new Claim(nameof(PB_OPERATOR.IOPERID), iOperid.ToString()),
                    new Claim(nameof(PB_OPERATOR.COPERCODE), cOpercode),
                    new Claim(nameof(PB_OPERATOR.COPERNAME), cOpername),
                    new Claim(nameof(PB_OPERATOR.IOPERTYPE), iOpertype.ToString()),
                    new Claim(nameof(PB_OPERATOR.IOPERDEL), iOperdel.ToString()),
                    new Claim(nameof(PB_STAFF.ISTID), iStid.ToString()),
                    new Claim(nameof(PB_STAFF.CSTCODE), cStcode),
                    new Claim(nameof(PB_STAFF.CSTNAME), cStname),
                    new Claim(nameof(PB_STAFF.ISTSTOP), iStStop.ToString()),
                    new Claim(nameof(PB_ACCOUNT.IACCID), iAccid.ToString()),
                    new Claim(nameof(PB_ACCOUNT.CACCNAME), cAccname),
                    new Claim(nameof(PB_ACCOUNT.DHTDATE_E_L), dHtDate_E_L)
                };
                
                var token = CreateTokens(claims);
                // The full joined row JSON is returned to the caller alongside the tokens.
                token.UserInfo = jarray.ToJson();
                return new ApiResult<Tokens>() { code = 200, message = record, data = token, pageindex = 1, pagesize = 1, totalcount = 0 };
            }
            catch (Exception ex)
            {
                return new ApiResult<Tokens>() { code = 500, message = ex.Message, data = null, pageindex = 1, pagesize = 1, totalcount = 0 };
            }
        }

        public async Task<ApiResult<Token>> RefreshToken(string strToken)
        {
            // ClockSkew is zero, so a refresh token is rejected the moment its exp passes. Only
            // tokens carrying the refresh audience pass, so an access token cannot be used to
            // refresh.
            var validationParameters = new TokenValidationParameters

            {
                //是否验证失效时间

                ValidateLifetime = true,

                //验证受众人

                ValidateAudience = true,

                //验证签发人

                ValidateIssuer = true,

                //验证安全密钥

                ValidateIssuerSigningKey = true,

                ValidIssuer = _jWTTokenOptions.Issuer,

                ValidAudience = _jWTTokenOptions.RefreshTokenAudience,

                IssuerSigningKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(_jWTTokenOptions.SecurityKey)),

                ClockSkew = TimeSpan.Zero //缓冲过期时间，设置为0

            };
            string strBearer = "Bearer";

            // Drops the first seven characters, "Bearer" plus one separator. For example, "Bearer
            // abc" (length 10) gives Substring(7, 3) = "abc". A string shorter than seven
            // characters throws ArgumentOutOfRangeException out of this method.
            string strJwt = strToken.Substring(strBearer.Length + 1, strToken.Length - (strBearer.Length + 1));

            // ValidateToken throws on a bad signature, issuer, audience or lifetime. Nothing
            // catches that here, so the caller receives the exception rather than an error code.
            var principal = new JwtSecurityTokenHandler().ValidateToken(strJwt, validationParameters, out _);

            // The aud claim from the refresh token is filtered out so the refresh audience is not
            // carried into the new access token next to the access audience.
            return new ApiResult<Token>
            {
                code = 200,
                message = "",
                data = CreateAccessToken(principal.Claims.Where(x => x.Type != JwtRegisteredClaimNames.Aud).ToArray()),
                pageindex = 1,
                pagesize = 1,
                totalcount = 0
            };
        }

        /// <summary>
        /// 验证是否可以登录
        /// </summary>
        public string[] IsCanLogin()
        {
            // Slot 0 holds the error text and stays empty on success; slots 1 to 4 carry company
            // name, dog code, system name and count type.
            string[] resultPara = new string[5] { "", "", "", "", "" };
            try
            {
                //初始化
                string m_sCompanyName = "";
                string m_sDogCode = "";
                string m_sSysName = "";
                string m_sNumType = "";
                //获取授权文件地址
                string strFilePath = System.AppDomain.CurrentDomain.BaseDirectory + "Licence/licence.config";
                if (!System.IO.File.Exists(strFilePath))
                {
                    throw new WarnLog("未检测到授权信息。");
                }
                //获取授权信息
                string strRet = DF2(strFilePath, Cipher.GetK_RL());
                // Second decryption stage, applied to the text that DF2 produced from the file.
                strRet = Cipher.D(strRet, "<LICENCE_KEY>", "<LICENCE_IV>");
                //转换成数据集
                System.Data.DataSet ds = GetDataSetFromXML(strRet);
                // Only the first row of the first table is read below; an empty table counts as a
                // failed licence.
                if (ds == null || ds.Tables[0] == null || ds.Tables[0].Rows.Count <= 0)
                {
                    throw new WarnLog("授权验证未通过，错误号:001。");
                }
                System.Data.DataTable dt = ds.Tables[0];
                //授权CPU信息
                string sCPU = dt.Rows[0]["CPUCode"].ToString();
                //判断是否与计算机CPU匹配
                LK LK = new LK();
                // The licence's CPUCode must equal the value returned by GetBS.
                if (sCPU != LK.GetBS())
                {
                    throw new WarnLog("授权验证未通过，错误号:002。");
                }
                //授权系统名称
                if (dt.Rows[0]["syssName"].ToString().Trim().ToUpper() != "中药生产")
                {
                    throw new WarnLog("授权验证未通过，错误号:004。");
                }
                //授权到期日期
                DateTime sTime = Convert.ToDateTime(dt.Rows[0]["DateYXQ"]);
                // A DateYXQ without a time part converts to midnight, so the licence stops working
                // at the start of that day.
                if (DateTime.Now > sTime)
                {
                    throw new WarnLog("授权日期已过,请联系软件提供商。");
                }
                m_sCompanyName = dt.Rows[0]["companyName"].ToString();
                m_sDogCode = dt.Rows[0]["dogCode"].ToString();
                m_sSysName = dt.Rows[0]["syssName"].ToString();
                string sHeadOffice = dt.Rows[0]["bHeadOffice"].ToString();
                string sMaxNum = dt.Rows[0]["maxNum"].ToString();
                // The parsed value is discarded. A non-numeric maxNum throws FormatException,
                // which the general catch turns into slot 0 text.
                if (!string.IsNullOrEmpty(sMaxNum)) { int.Parse(sMaxNum); }
                // bHeadOffice "1" gives count type "0"; any other value, empty included, gives
                // "2".
                if (sHeadOffice == "1")//总部
                {
                    m_sNumType = "0";
                }
                else//分部 传人数
                {
                    m_sNumType = "2";
                }
                // Unlike the earlier check, this compares the raw value. A name with surrounding
                // spaces therefore passes the trimmed check above but fails here.
                if (m_sSysName != "中药生产")
                {
                    throw new WarnLog("您的授权信息与软件不匹配，请联系软件提供商。");
                }
                resultPara[1] = m_sCompanyName;
                resultPara[2] = m_sDogCode;
                resultPara[3] = m_sSysName;
                resultPara[4] = m_sNumType;
            }
            catch (WarnLog ex)
            {
                // Both catches fill only slot 0; slots 1 to 4 keep whatever was assigned before
                // the failure.
                resultPara[0] = Log.GetErrorInfo(ex);
            }
            catch (Exception ex)
            {
                resultPara[0] = Log.GetErrorInfo(ex);
            }
            return resultPara;
        }

        /// <summary>
        /// Empty input returns a DataSet with no tables.
        /// </summary>
        private System.Data.DataSet GetDataSetFromXML(string strXML)
        {
            DataSet dataSet = new System.Data.DataSet();
            if (!string.IsNullOrEmpty(strXML))
            {
                System.Xml.XmlTextReader xmlReader = null;
                try
                {
                    xmlReader = new System.Xml.XmlTextReader(new StringReader(strXML));
                    // With DTDs prohibited and no resolver, ReadXml neither processes a DOCTYPE
                    // nor fetches external resources while parsing.
                    xmlReader.DtdProcessing = System.Xml.DtdProcessing.Prohibit;
                    xmlReader.XmlResolver = null;
                    dataSet.ReadXml(xmlReader);
                }
                catch
                {
                    throw;
                }
                finally
                {
                    if (xmlReader != null)
                    {
                        xmlReader.Close();
                    }
                }
            }
            return dataSet;
        }

        private string DF(string strOrg, SymmetricAlgorithm symAlgm)
        // Open filename for reading.
        {
            string sReturn = "";
            // The file is opened before the try block, so a missing or locked file throws to the
            // caller. Only CryptographicException is turned into an empty result.
            FileStream originalFileStream = new(strOrg, FileMode.Open, FileAccess.Read);
            CryptoStream decryptStr = new(originalFileStream, symAlgm.CreateDecryptor(), CryptoStreamMode.Read);
            StreamReader decryptReader = new(decryptStr);
            try
            {
                // A wrong key or corrupt data usually surfaces here as a padding
                // CryptographicException, which gives "" and records the error note.
                sReturn = decryptReader.ReadToEnd();
            }
            catch (CryptographicException ex)
            {
                m_sErrorNote = ex.ToString();
                sReturn = "";
            }
            finally
            {
                decryptStr.Close();
                originalFileStream.Close();
            }
            return sReturn;
        }

        private bool EF(string strOrg, string strEncrypted, SymmetricAlgorithm symAlgm)
        {
            // FileMode.Create truncates or creates the target file before anything is written.
            FileStream processFileStream = new(strEncrypted, FileMode.Create, FileAccess.Write);
            CryptoStream processEncryptStr = new
               (processFileStream, symAlgm.CreateEncryptor(), CryptoStreamMode.Write);
            try
            {
                // Encoding.Default is used here, so DF's reader decodes the text back correctly
                // only where it detects the same encoding.
                byte[] sBytes = Encoding.Default.GetBytes(strOrg);
                processFileStream.SetLength(0);
                processEncryptStr.Write(sBytes, 0, sBytes.Length);
                // FlushFinalBlock writes the last padded block. Without it, the file would lack
                // its final block and fail to decrypt.
                processEncryptStr.FlushFinalBlock();
            }
            catch (CryptographicException ex)
            {
                m_sErrorNote = ex.ToString();
                return false;
            }
            catch (Exception ex)
            {
                m_sErrorNote = ex.ToString();
                return false;
            }
            finally
            {
                // The crypto stream is closed before the file stream it wraps.
                processEncryptStr.Close();
                processFileStream.Close();
            }
            return true;
        }

        private string DF2(string strOrg, SymmetricAlgorithm symAlgm)
        {
            return DF(strOrg, symAlgm);
        }

        private bool EF2(string strOrg, string strEncrypted, SymmetricAlgorithm symAlgm)
        {
            return EF(strOrg, strEncrypted, symAlgm);
        }

        /// <summary>
        /// Encrypts UTF-8 text with DES and returns Base64, or an empty string on any failure. For
        /// example, a 5-byte input pads to one 8-byte block and gives 12 Base64 characters.
        /// </summary>
        public string E(string strOrg)
        {
            string sRet = "";
            try
            {
                //定义密钥
                byte[] rgbKey = new byte[8] { 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08 };
                //指定初始向量
                byte[] rgbIV = new byte[8] { 0x10, 0x20, 0x30, 0x40, 0x50, 0x60, 0x70, 0x80 };
                //读取原始字符串的UTF8字节
                byte[] strOrgByte = Encoding.UTF8.GetBytes(strOrg);
                // Create a new DES crypto service provider.
                DESCryptoServiceProvider desProvider = new DESCryptoServiceProvider();
                // Create a memory stream.
                MemoryStream memoryStream = new MemoryStream();
                // Create a CryptoStream using the memory stream and the DES crypto encryptor.
                CryptoStream encryptStr = new(memoryStream, desProvider.CreateEncryptor(rgbIV, rgbKey), CryptoStreamMode.Write);
                // Write all data to the stream.
                encryptStr.Write(strOrgByte, 0, strOrgByte.Length);
                encryptStr.FlushFinalBlock();
                sRet = Convert.ToBase64String(memoryStream.ToArray());
            }
            catch { }
            return sRet;
        }

        /// <summary>
        /// Reverses E's encoding steps. Invalid Base64 or a wrong padding block makes the empty
        /// catch return "".
        /// </summary>
        private string D(string strEncrypted)
        {
            string sRet = "";
            try
            {
                //定义密钥
                byte[] rgbKey = new byte[8] { 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08 };
                byte[] rgbIV = new byte[8] { 0x10, 0x20, 0x30, 0x40, 0x50, 0x60, 0x70, 0x80 };
                //读取以Base64编码的原始字符串                
                byte[] encryptedBytes = Convert.FromBase64String(strEncrypted);
                // Create a new DES crypto service provider.
                DESCryptoServiceProvider desProvider = new DESCryptoServiceProvider();
                // Create a memory stream.
                MemoryStream memoryStream = new MemoryStream();
                // Create a CryptoStream using the memory stream and the DES crypto decryptor.
                CryptoStream decryptStr = new(memoryStream, desProvider.CreateDecryptor(rgbIV, rgbKey), CryptoStreamMode.Write);
                
                decryptStr.Write(encryptedBytes, 0, encryptedBytes.Length);
                decryptStr.FlushFinalBlock();
                sRet = Encoding.UTF8.GetString(memoryStream.ToArray());

            }
            catch { }
            return sRet;
        }

        private string DecStringByDes(string sToDec, string sKey)
        {
            try
            {
                DESCryptoServiceProvider desProvider = new DESCryptoServiceProvider();  //创建DES对象
                // Each pair of hex digits becomes one byte, so "0AFF" gives {0x0A, 0xFF}. With an
                // odd length, the last digit is ignored because of integer division.
                byte[] bytesToDencrypt = new byte[sToDec.Length / 2];

                for (int x = 0; x < sToDec.Length / 2; x++)
                {
                    int i = (Convert.ToInt32(sToDec.Substring(x * 2, 2), 16));
                    bytesToDencrypt[x] = (byte)i;
                }

                // Key and IV are both the ASCII bytes of sKey. DES needs exactly 8 bytes, so any
                // other key length throws and the method returns "".
                desProvider.Key = System.Text.Encoding.ASCII.GetBytes(sKey);					//key和IV
                desProvider.IV = System.Text.Encoding.ASCII.GetBytes(sKey);

                //开辟一块内存流，存储明文
                MemoryStream MStream = new MemoryStream();
                //将解密后的数据写入MStream中
                CryptoStream DeStream = new CryptoStream(MStream, desProvider.CreateDecryptor(), CryptoStreamMode.Write);
                DeStream.Write(bytesToDencrypt, 0, bytesToDencrypt.Length);
                DeStream.FlushFinalBlock();
                //把内存流对象中的内容转换成字符串
                return System.Text.Encoding.Default.GetString(MStream.ToArray());
            }
            catch
            {
                return ("");
            }
        }
    }
}
