/*
 * Carries a patch deployment notice from JSON: whether products are involved, reminder and
 * final-reminder flags, completion and its code, the delay rule, and the primary action's name and
 * availability. The members Json.NET ignores belong to the toast: the owning
 * PatchDeploymentViewModel, its header, and the hooks App.ShowNotification sets.
 */
using EATray.Components;
using EATray.Interfaces;
using EATray.ViewModels;
using Newtonsoft.Json;
using System;

namespace EATray.Data
{
    /// <summary>
    /// A patch deployment notice (pending, required, reminder or result), shown as a toast with a
    /// countdown from its delay rule.
    /// </summary>
    public class PatchPreDeploymentData : INotificationAware
    {
        [JsonProperty("has_products")]
        public bool HasProducts { get; set; }

        [JsonProperty("is_reminder")]
        public bool IsReminder { get; set; }

        [JsonProperty("is_final_reminder")]
        public bool IsFinalReminder { get; set; }

        [JsonProperty("update_completed")]
        public bool UpdateCompleted { get; set; }

        [JsonProperty("update_completed_code")]
        public int UpdateCompletedCode { get; set; }

        [JsonProperty("delay_rule")]
        public string DelayRule { get; set; }

        /// <summary>
        /// Because the initializer sets it to true, a message that omits allow_primary_action still
        /// offers the primary action.
        /// </summary>
        [JsonProperty("allow_primary_action")]
        public bool AllowPrimaryAction { get; set; } = true;

        [JsonProperty("primary_action_name")]
        public string PrimaryActionName { get; set; }

        [JsonIgnore]
        public PatchDeploymentViewModel Parent { get; set; }

        [JsonIgnore]
        public string Header { get; set; }

        [JsonIgnore]
        public Action CloseAction { get; set; }

        [JsonIgnore]
        public Func<bool> IsVisibleFunc { get; set; }

        [JsonIgnore]
        public TrayNotificationOptionsExtended TrayNotificationOptionsExtended { get; set; } = new TrayNotificationOptionsExtended();
    }
}
