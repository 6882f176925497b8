/*
 * Entity for one operator row in PBDbContext, keyed by IOPERID. The tests expect requesttoken to
 * hold "Bearer " plus the issued access token after a login, and updatetime to be written at
 * login.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace CN.ZYProcess.Renletia.Domain.PBs
{
    /// <summary>
    /// 操作员
    /// </summary>
    public class PB_OPERATOR
    {
        [Key]
        public int IOPERID { get; set; }
        public string COPERCODE { get; set; }
        public string COPERNAME { get; set; }
        public int IOPERTYPE { get; set; }
        public string CPASWORD { get; set; }
        public int IOPERDEL { get; set; }
        public DateTime? updatetime { get; set; }
        public string requesttoken { get; set; }
    }
}
