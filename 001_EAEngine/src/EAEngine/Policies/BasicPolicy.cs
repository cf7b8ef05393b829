/*
 * Builds the fallback policy document as a JSON string: a fixed policy with both plugin packages
 * enabled, but with real-time protection, device control and software management switched off. If
 * PolicyCacheHelper holds remembered values, the text is parsed, the uninstall password and the
 * whole interface-options object are swapped in, and the result is written out again. Otherwise
 * the literal is returned exactly as written.
 */
using BribeTro.Payloads;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace EAEngine.Policies
{
    public class BasicPolicy
    {
        /// <summary>
        /// Nothing is stored between calls, so each call reads the cache again and picks up any
        /// values cached since the last call.
        /// </summary>
        public static string GetBasicPolicyJson()
        {
            // Verbatim string with doubled quotes; its interface options and null uninstall
            // password are the values used only when no policy of any type has been cached.
            var basicPolicyJson = @"
                {
                    ""name"": ""Basic Policy"",
                    ""etag"": ""basic:0"",
                    ""contents"": {
                        ""status"": ""ok"",
                        ""schema_version"": ""1.0"",
                        ""policy"": {
                            ""sirius_update_schedule"": ""FREQ=MINUTELY;INTERVAL=55"",
                            ""endpoint_interface_options"": {
                                ""limit_endpoint_agent_control"": false,
                                ""show_tray_icon"": true,
                                ""allow_run_threat_scan"": true,
                                ""allow_check_for_updates"": true,
                                ""display_rtp_events"": true,
                                ""show_windows_contextmenu"": true,
                                ""show_threat_scan_shortcuts"": false,
                                ""allow_service_stop"": false
                            },
                            ""endpoint_tamper_protection"": {
                                ""uninstall_password"": null
                            }
                        },
                        ""packages"": [
                            {
                                ""product_name"": ""Asset Manager"",
                                ""schema_version"": ""1.0"",
                                ""sirius_os_packages"": [
                                    {
                                        ""sirius_package_name"": ""epa.win.plugin.assetmanager"",
                                        ""operating_system"": ""windows""
                                    }
                                ],
                                ""enabled"": true,
                                ""policy"": {
                                    ""default_scan_settings"": {
                                        ""software_management"": {
                                            ""application_block"": false,
                                            ""enabled"": false,
                                            ""patch_management"": false,
                                            ""show_deployment_progress"": false,
                                            ""vuln_management"": false
                                        }
                                    }
                                }
                            },
                            {
                                ""product_name"": ""Endpoint Protection"",
                                ""schema_version"": ""1.0"",
                                ""sirius_os_packages"": [
                                    {
                                        ""sirius_package_name"": ""epa.win.plugin.solsalix"",
                                        ""operating_system"": ""windows""
                                    }
                                ],
                                ""enabled"": true,
                                ""policy"": {
                                    ""default_scan_settings"": {
                                        ""remove"": false
                                    },
                                    ""device_control"": {
                                        ""enabled"": false
                                    },
                                    ""rtp_settings"": {
                                        ""application_block"": {
                                            ""enabled"": false
                                        },
                                        ""exploit"": {
                                            ""enabled"": false
                                        },
                                        ""malware"": {
                                            ""enabled"": false
                                        },
                                        ""ransomware"": {
                                            ""enabled"": false
                                        },
                                        ""web"": {
                                            ""enabled"": false
                                        }
                                    },
                                    ""install_settings"": {
                                        ""desktop_shortcut"": true,
                                        ""program_folder"": null,
                                        ""start_menu"": true
                                    }
                                }
                            }
                        ]
                    }
                }
            ";

            // Null here means none of the Latest, Backup or Basic entries has been cached yet, in
            // which case the literal goes back untouched.
            var cachedPolicyValues = PolicyCacheHelper.GetBestCachePolicyValues();
            if (cachedPolicyValues != null)
            {
                // Parsing is needed only for the overlay; the chained indexers below rely on
                // contents.policy.endpoint_tamper_protection and endpoint_interface_options being
                // present, which the literal above ensures.
                var jsonObj = JObject.Parse(basicPolicyJson);

                // Find the tamper protection and UI values
                jsonObj["contents"]["policy"]["endpoint_tamper_protection"]["uninstall_password"] = cachedPolicyValues.UninstallPassword;
                // The cached options replace the literal's object whole rather than merging key by
                // key, so an option missing from the cached JSON, such as show_tray_icon,
                // disappears instead of falling back to the default above. The cached text must
                // parse as a JSON object, as produced by JsonConvert.SerializeObject in
                // PolicyCacheHelper.SetCachePolicyValues.
                jsonObj["contents"]["policy"]["endpoint_interface_options"] = JObject.Parse(cachedPolicyValues.EndpointInterfaceOptions);

                // JToken.ToString() writes indented JSON, so the overlaid result differs from the
                // raw literal in whitespace but keeps the same structure.
                basicPolicyJson = jsonObj.ToString();
            }

            return basicPolicyJson;
        }
    }
}
