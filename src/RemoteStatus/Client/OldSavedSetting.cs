/*
 * Defines JSON shapes for Newtonsoft.Json: a settings model holding an array of linked accounts,
 * each with text fields and three Guid identifiers.
 */
using Newtonsoft.Json;

namespace Obvilin.RemoteStatus.Client
{
    [JsonObject]
    public class OldSavedSettingsModel
    {
        public LinkedAccount[] LinkedAccounts { get; set; }
    }

    [JsonObject]
    public class LinkedAccount
    {
        public string ObvilinAccount { get; set; }
        public string SavedCertificateThumbprint { get; set; }
        public string BackendAuthority { get; set; }
        public System.Guid ActualAccountID { get; set; }
        public System.Guid RemoteStatusAccountID { get; set; }
        public System.Guid AccessClientID { get; set; }
    }
}
