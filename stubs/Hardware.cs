// 替代：厂商工具库 CN.AspNetCore.Utility.Hardware（此处不可得）。
// 厂商的授权密钥不在此处，也不制作：GetK_RL 返回随机新密钥的算法，所以任何授权文件都不会通过。
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace CN.AspNetCore.Utility.Hardware
{
    public class LK
    {
        /// <summary>
        /// 本机CPU标识，读自 /proc/cpuinfo
        /// </summary>
        public string GetBS()
        {
            string strLine = File.ReadLines("/proc/cpuinfo").FirstOrDefault(x => x.StartsWith("model name")) ?? "";
            return strLine.Substring(strLine.IndexOf(':') + 1).Trim();
        }
    }

    public static class Cipher
    {
        /// <summary>
        /// 授权文件的加密算法
        /// </summary>
        public static SymmetricAlgorithm GetK_RL()
        {
            return DES.Create();
        }

        /// <summary>
        /// 以给定的密钥和向量解密Base64文本
        /// </summary>
        public static string D(string strEncrypted, string strKey, string strIV)
        {
            using var des = DES.Create();
            byte[] bytes = Convert.FromBase64String(strEncrypted);
            return Encoding.UTF8.GetString(des.CreateDecryptor(Encoding.UTF8.GetBytes(strKey), Encoding.UTF8.GetBytes(strIV)).TransformFinalBlock(bytes, 0, bytes.Length));
        }
    }
}
