/*
 * Supplies a fixed policy document as JSON text, built from a verbatim string in which doubled
 * quotes stand for single ones. The policy keeps the tray icon shown but turns off threat scans,
 * update checks, event display, the context menu, scan shortcuts and service stop. It sets the
 * tamper-protection uninstall password to null and lists no packages. Every call returns identical
 * text, leading and trailing whitespace and line breaks included.
 */
namespace EAEngine.Policies
{
    class RegistrationFailurePolicy
    {
        public static string GetRegistrationFailurePolicyJson()
        {
            var policy = 
            @"
                {
                    ""name"": ""Registration Failure Policy"",
                    ""etag"": ""RegistrationFailure:0"",
                    ""contents"": {
                        ""status"": ""ok"",
                        ""schema_version"": ""1.0"",
                        ""policy"": {
                            ""sirius_update_schedule"": ""DTSTART=30000101T150000;FREQ=MINUTELY;INTERVAL=55"",
                            ""endpoint_interface_options"": {
                                ""limit_endpoint_agent_control"": false,
                                ""show_tray_icon"": true,
                                ""allow_run_threat_scan"": false,
                                ""allow_check_for_updates"": false,
                                ""display_rtp_events"": false,
                                ""show_windows_contextmenu"": false,
                                ""show_threat_scan_shortcuts"": false,
                                ""allow_service_stop"": false
                            },
                            ""endpoint_tamper_protection"": {
                                ""uninstall_password"": null
                            }
                        },
                        ""packages"": []
                    }
                }
            ";
            return policy;
        }
    }
}
