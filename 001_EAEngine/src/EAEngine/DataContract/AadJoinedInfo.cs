/*
 * Holds a device's Azure AD and workplace join state, renders it as key=value lines for logs, and
 * detects when the three join flags differ from another snapshot.
 */
using System.Text;

namespace EAEngine.DataContract
{
    public class AadJoinedInfo
    {
        public string DeviceId { get; set; }
        public string IdpDomain { get; set; }
        public string TenantId { get; set; }
        public string JoinUserEmail { get; set; }
        public string TenantDisplayName { get; set; }
        public bool NotJoined { get; set; }
        public bool AzureAdJoined { get; set; }
        public bool WorkplaceJoined { get; set; }

        public override string ToString()
        {
            var sb = new StringBuilder();

            // Blank or whitespace text fields are left out, so with only DeviceId "abc" set the
            // output is "DeviceId=abc" followed by the three flag lines.
            if(!string.IsNullOrWhiteSpace(DeviceId))
            {
                sb.AppendLine($"DeviceId={DeviceId}");
            }

            if(!string.IsNullOrWhiteSpace(IdpDomain))
            {
                sb.AppendLine($"IdpDomain={IdpDomain}");
            }

            if (!string.IsNullOrWhiteSpace(TenantId))
            {
                sb.AppendLine($"TenantId={TenantId}");
            }

            if (!string.IsNullOrWhiteSpace(JoinUserEmail))
            {
                sb.AppendLine($"JoinUserEmail={JoinUserEmail}");
            }

            if (!string.IsNullOrWhiteSpace(TenantDisplayName))
            {
                sb.AppendLine($"TenantDisplayName={TenantDisplayName}");
            }

            // The three flags are always written, as True or False, whatever their values.
            sb.AppendLine($"{nameof(NotJoined)}={NotJoined}");
            sb.AppendLine($"{nameof(AzureAdJoined)}={AzureAdJoined}");
            sb.AppendLine($"{nameof(WorkplaceJoined)}={WorkplaceJoined}");

            return sb.Length > 0
                    ? sb.ToString()
                    : base.ToString();
        }

        /// <summary>
        /// Only the three join flags are compared; identity and tenant fields are ignored, and
        /// aadInfo must not be null or a NullReferenceException results.
        /// </summary>
        public bool HasChanges(AadJoinedInfo aadInfo)
        {
            return this.AzureAdJoined != aadInfo.AzureAdJoined 
                || this.WorkplaceJoined != aadInfo.WorkplaceJoined 
                || this.NotJoined != aadInfo.NotJoined;
        }
    }
}
