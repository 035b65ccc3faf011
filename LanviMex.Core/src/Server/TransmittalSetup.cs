using System.Collections.Generic;

namespace LanviMex.Core.Server
{
    /// <summary>
    /// What the PM sets up once and everyone else shares: the title-block values,
    /// the company and its contacts, and the mail each kind of transmittal goes to.
    /// One place, set on the server, so nobody fills this in per drawing set.
    /// </summary>
    public sealed class TransmittalSetup
    {
        /// <summary>
        /// Each part starts empty rather than null, so a setup with nothing configured can still be
        /// read without null checks.
        /// </summary>
        public SettingsDto Settings { get; set; } = new SettingsDto();
        public List<ContactDto> Contacts { get; set; } = new List<ContactDto>();
        public List<DistributionListDto> Lists { get; set; } = new List<DistributionListDto>();
    }
}
