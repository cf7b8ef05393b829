/*
 * Implements the engine's main gRPC service by forwarding each call to the EAEngine instance given
 * at construction. Every handler passes the caller's peer string to the engine's GrpcVerifier
 * before doing any work. It then converts the request with the ConverterExtensions helpers, calls
 * the matching engine member and returns an already completed task, so the work runs synchronously
 * inside the call. Some calls run inside RpcHelper.Execute with a label naming the handler, while
 * GetMachineInfo, Publish and DownloadWithResult catch exceptions themselves and turn failures
 * into reply fields.
 */
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using log4net;
using Draberia.EA.Rpc;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Threading.Tasks;
using CmdContextGrpc = Draberia.EA.Rpc.CommandContext;
using NebulaDataContract = NebulaExclusions.DataContract;
using RebootValue = Draberia.EA.Rpc.RebootPostponeCommand;

namespace EAEngine.Rpc
{
    public class EngineRPC : IEAEngine.IEAEngineBase
    {
        /// <summary>
        /// Marker at the start of a FetchFromNebula URL meaning the rest of the string is a JSON
        /// command context. It is nine characters long, so Substring(CommandApiUrlPrefix.Length)
        /// skips exactly the marker.
        /// </summary>
        public const string CommandApiUrlPrefix = ":command:";

        /// <summary>
        /// Set once at construction; every handler reads the verifier, encryptor, settings and
        /// other services from it.
        /// </summary>
        private readonly EAEngine _engine;
        internal EngineRPC(EAEngine engine) { _engine = engine; }

        private static readonly ILog _log = LogManager.GetLogger(nameof(EngineRPC));

        public override Task<StringValue> Encrypt(StringValue request, ServerCallContext context)
        {
            // If Verify throws, the exception leaves the handler before the request is read or the
            // engine is touched.
            _engine.GrpcVerifier.Verify(context?.Peer);
            string encrypted = _engine.Encryptor.Encrypt(request.Value);
            return Task.FromResult(new StringValue { Value = encrypted });
        }

        public override Task<StringValue> Decrypt(StringValue request, ServerCallContext context)
        {
            _engine.GrpcVerifier.Verify(context?.Peer);
            string decrypted = _engine.Encryptor.Decrypt(request.Value);
            return Task.FromResult(new StringValue { Value = decrypted });
        }

        public override Task<Empty> DoReboot(RebootValue request, ServerCallContext context)
        {
            _engine.GrpcVerifier.Verify(context?.Peer);
            // The conversion parses CommandId into a Guid before the engine is called, so a
            // malformed id fails the call before DoReboot runs.
            _engine.DoReboot(request.ToBravetoRebootPostponeCommand());
            return Task.FromResult(new Empty());
        }

        public override Task<Empty> Download(DownloadRequest request, ServerCallContext context)
        {
            _engine.GrpcVerifier.Verify(context?.Peer);
            // Only the engine call runs inside RpcHelper.Execute, labelled with the handler name;
            // the verifier check above runs outside it.
            RpcHelper.Execute(() =>
            {
                _engine.Download(request.Url, request.File);
            }, context, "EngineRPC.Download");
            return Task.FromResult(new Empty());
        }

        public override Task<StringValue> DownloadUpdateIfAvailable(DownloadUpdateRequest request, ServerCallContext context)
        {
            _engine.GrpcVerifier.Verify(context?.Peer);
            // Stays null unless the engine returns a folder; the lambda assigns it through the
            // closure.
            string siriusFolder = null;
            RpcHelper.Execute(() =>
            {
                // CurrentSdkVersion is parsed by the Version constructor, so "1.4.0" becomes
                // version 1.4.0. An unset IgnoreMetering counts as false.
                siriusFolder = _engine.DownloadUpdateIfAvailable(
                    request.PluginName,
                    request.SiriusPackageName,
                    new Version(request.CurrentSdkVersion),
                    request.IgnoreMetering ?? false);
            }, context, "EngineRPC.DownloadUpdateIfAvailable");

            // Generated protobuf string properties reject null, so a null folder is returned as a
            // StringValue whose Value is the empty string.
            var result = siriusFolder != null
                ? new StringValue { Value = siriusFolder }
                : new StringValue();
            return Task.FromResult(result);
        }

        public override Task<Empty> DownloadWholeFile(DownloadRequest request, ServerCallContext context)
        {
            _engine.GrpcVerifier.Verify(context?.Peer);
            RpcHelper.Execute(() =>
            {
                _engine.DownloadWholeFile(request.Url, request.File);
            }, context, "EngineRPC.DownloadWholeFile");
            return Task.FromResult(new Empty());
        }

        /// <summary>
        /// Fetch a URL/Nebula endpoint via EAEngine.FetchFromNebula.  If the URL uses the
        /// <see cref="CommandApiUrlPrefix"/> marker, the prefixed string is rewrapped
        /// with an BRAVETO CommandContext payload before forwarding.
        /// </summary>
        public override Task<StringValue> FetchFromNebula(FetchRequest request, ServerCallContext context)
        {
            _engine.GrpcVerifier.Verify(context?.Peer);

            // Plain URLs pass through unchanged; only strings that start with the marker are
            // rewritten.
            string url = request.Url;
            if (request.Url.StartsWith(CommandApiUrlPrefix))
            {
                // For example, ":command:{...}" becomes "{...}", the gRPC command context as JSON.
                string serializedCommandContext = request.Url.Substring(CommandApiUrlPrefix.Length);
                var grpcCommandContext = JsonConvert.DeserializeObject<CmdContextGrpc>(serializedCommandContext);
                // The context is re-serialised with the domain type's property names, such as UuId
                // and InitiatingUserSID, and the marker is put back in front. JSON "null"
                // deserialises to null, converts to null and is written back as "null".
                var bravetoCommandContext = grpcCommandContext.ToBribeTroCommandContext();
                var newSerializedContext = JsonConvert.SerializeObject(bravetoCommandContext);
                url = CommandApiUrlPrefix + newSerializedContext;
            }

            string response = _engine.FetchFromNebula(url, request.PluginName);
            return Task.FromResult(new StringValue { Value = response });
        }

        public override Task<Draberia.EA.Rpc.Exclusions> GetExclusions(Empty request, ServerCallContext context)
        {
            _engine.GrpcVerifier.Verify(context?.Peer);
            // Copies the storage Etag and each exclusion into the reply; each exclusion also keeps
            // its own Etag.
            var storage = _engine.ExclusionsRegistrar.GetExclusionStorage();

            var exclusions = new Draberia.EA.Rpc.Exclusions
            {
                Etag = storage.Etag
            };

            // ToList then ConvertAll builds a new list. ExcludeFrom may be null, and the exclusion
            // type is mapped by number.
            var exclusionList = storage.Exclusions
                .ToList()
                .ConvertAll(new Converter<NebulaDataContract.Exclusion, Draberia.EA.Rpc.Exclusion>(x =>
                {
                    var gex = new Draberia.EA.Rpc.Exclusion
                    {
                        ExcludeFrom = x.ExcludeFrom.ToGrpcExcludeFromOptions(),
                        Type = x.Type.ToGrpcExclusionType(),
                        Value = x.Value,
                        Id = x.Id,
                        Etag = x.Etag
                    };
                    return gex;
                }));

            // Generated repeated fields have no setter, so the converted items are appended to the
            // existing collection.
            exclusions.Exclusion.AddRange(exclusionList);
            return Task.FromResult(exclusions);
        }

        public override Task<EngineFolders> GetFolders(Empty request, ServerCallContext context)
        {
            _engine.GrpcVerifier.Verify(context?.Peer);
            var folders = new EngineFolders
            {
                DataFolder = _engine.DataFolder,
                RootFolder = _engine.RootFolder,
                PluginFolder = _engine.PluginFolder,
                UnloadedFolder = _engine.UnloadedDir
            };
            return Task.FromResult(folders);
        }

        public override Task<MachineInfo> GetMachineInfo(Empty request, ServerCallContext context)
        {
            _engine.GrpcVerifier.Verify(context?.Peer);

            // Created outside the try, so a failure still returns a reply.
            var machineInfo = new MachineInfo();
            try
            {
                // Every machine read, including the serial number, happens before any field is
                // set. A failure in a read therefore leaves every field at its default, while a
                // failure during serialisation leaves only the earlier fields set; either way the
                // error is logged and swallowed.
                var netInfo = _engine.Machine.GetNameAndNics();
                var serialNumber = string.Empty;
                var osInfo = _engine.Machine.GetOSInfo();
                var hostName = _engine.Machine.GetName();
                var computerSystemInfo = _engine.Machine.GetComputerSystemInfo();

                // The serial number is read only when the machine object also implements
                // IGetSerialNumber; otherwise the reply carries an empty string.
                if (_engine.Machine is BribeTro.IGetSerialNumber gsn)
                {
                    serialNumber = gsn.GetSerialNumber();
                }

                // Network, OS and computer system details are sent as JSON text, not as typed
                // messages.
                machineInfo.NetInfoJson = Newtonsoft.Json.JsonConvert.SerializeObject(netInfo);
                machineInfo.SerialNumber = serialNumber;
                machineInfo.OsInfoJson = Newtonsoft.Json.JsonConvert.SerializeObject(osInfo);
                machineInfo.HostName = hostName;
                machineInfo.ComputerSystemInfoJson = Newtonsoft.Json.JsonConvert.SerializeObject(computerSystemInfo);
                machineInfo.MachineId = _engine.MachineId;
                machineInfo.NebulaMachineId = _engine.NebulaMachineId;
            }
            catch (Exception ex)
            {
                _log.Error("Failed to collect MachineInfo.", ex);
            }

            return Task.FromResult(machineInfo);
        }

        public override Task<SettingsProxy> GetSettingsProxy(Empty request, ServerCallContext context)
        {
            _engine.GrpcVerifier.Verify(context?.Peer);
            // A null proxy configuration becomes an empty message, as ToGrpcSettingsProxy never
            // returns null.
            var proxy = _engine.ProxySettings.ToGrpcSettingsProxy();
            return Task.FromResult(proxy);
        }

        public override Task<Empty> NebulaEvent(NebulaEventPayload payload, ServerCallContext context)
        {
            _engine.GrpcVerifier.Verify(context?.Peer);
            // A missing CommandContext converts to null and is passed on as null.
            _engine.NebulaEvent(payload.EventName, payload.CommandContext.ToBribeTroCommandContext());
            return Task.FromResult(new Empty());
        }

        public override Task<Empty> PostResultsToNebula(NebulaResult nebulaResult, ServerCallContext context)
        {
            _engine.GrpcVerifier.Verify(context?.Peer);
            // The raw ResultType and Data are forwarded unchanged, together with the caller's peer
            // string.
            _engine.PostResultsToNebulaGrpc(
                nebulaResult.CommandContext.ToBribeTroCommandContext(),
                nebulaResult.ResultType,
                nebulaResult.Data,
                context.Peer);
            return Task.FromResult(new Empty());
        }
        public override Task<StringValue> SettingsStoreGetValue(StringValue request, ServerCallContext context)
        {
            _engine.GrpcVerifier.Verify(context?.Peer);
            // A missing key gives null, which leaves Value as the empty string, so a missing key
            // and an empty stored value look the same to the client.
            string data = _engine.Get(null, request.Value);
            var result = new StringValue();
            if(data != null)
            {
                result.Value = data;
            }
            return Task.FromResult(result);
        }

        public override Task<Empty> SettingsStoreSetValue(KeyValueMessage request, ServerCallContext context)
        {
            _engine.GrpcVerifier.Verify(context?.Peer);
            _engine.Save(null, request.Key, request.Value);
            return Task.FromResult(new Empty());
        }

        public override Task<Empty> SettingsDeferrableStoreSetValue(DeferrableSettings request, ServerCallContext context)
        {
            _engine.GrpcVerifier.Verify(context?.Peer);
            // DeferSettings is mapped by number to the domain DeferSaveSettings before the string
            // setting is saved.
            _engine.SafeDeferrableSettingsShared.SaveStringSetting(
                request.KeyValue.Key,
                request.KeyValue.Value,
                request.DeferSettings.ToBribeTroDeferSaveSettings());
            return Task.FromResult(new Empty());
        }

        public override Task<BoolValue> Publish(KeyValueMessage request, ServerCallContext context)
        {
            _engine.GrpcVerifier.Verify(context?.Peer);
            BoolValue published = new BoolValue();
            // Any exception from looking up or publishing the event gives false instead of a
            // failed call. The value is published with a null first argument.
            try
            {
                _engine.EventAggregator.GetEvent(request.Key).Publish(null, request.Value);
                published.Value = true;
            }
            catch { published.Value = false; }
            return Task.FromResult(published);
        }

        /// <summary>
        /// Download and return a typed <see cref="Draberia.EA.Rpc.DownloadResult"/>.  Translates the
        /// nested <see cref="AggregateException"/>/<see cref="System.Net.WebException"/>/
        /// <see cref="System.Net.Http.HttpRequestException"/> chains into a single
        /// directly-readable error payload.
        /// </summary>
        public override Task<DownloadResult> DownloadWithResult(DownloadRequest request, ServerCallContext context)
        {
            // The result is built before verification; Error stays null when the download
            // succeeds.
            var result = new DownloadResult();
            _engine.GrpcVerifier.Verify(context?.Peer);
            try
            {
                // This call is not wrapped in RpcHelper.Execute, so failures are caught here and
                // returned as data.
                _engine.DownloadWholeFile(request.Url, request.File);
            }
            catch (AggregateException ae)
            {
                result.Error = new DownloadError();
                // Flatten unwraps nested AggregateExceptions. Handle runs the switch for each
                // inner exception, and since the lambda always returns true, none is rethrown.
                // Each case overwrites Message, so with several inner exceptions the last one
                // wins, and Code keeps the last value any case set.
                ae.Flatten().Handle(e =>
                {
                    switch (e)
                    {
                        case System.Net.Sockets.SocketException socketException:
                            result.Error.Message = socketException.Message;
                            result.Error.Code = socketException.ErrorCode;
                            break;

                        // For example, an HttpRequestException wrapping a WebException wrapping a
                        // SocketException reports the socket message and its ErrorCode. Without
                        // the socket layer, only the WebException message is kept.
                        case System.Net.Http.HttpRequestException httpRequestException:
                            if (httpRequestException.InnerException is System.Net.WebException webEx)
                            {
                                if (webEx.InnerException is System.Net.Sockets.SocketException innerSock)
                                {
                                    result.Error.Message = innerSock.Message;
                                    result.Error.Code = innerSock.ErrorCode;
                                }
                                else
                                {
                                    result.Error.Message = webEx.Message;
                                }
                            }
                            else
                            {
                                result.Error.Message = httpRequestException.Message;
                            }
                            break;

                        // Code comes from the HttpException only when no WebException is nested
                        // inside it.
                        case System.Web.HttpException httpException:
                            if (httpException.InnerException is System.Net.WebException webException)
                            {
                                result.Error.Message = webException.Message;
                            }
                            else
                            {
                                result.Error.Message = httpException.Message;
                                result.Error.Code = httpException.ErrorCode;
                            }
                            break;

                        default:
                            result.Error.Message = e.Message;
                            break;
                    }
                    return true;
                });
            }
            catch (Exception ex)
            {
                // Failures other than AggregateException report only their message, and Code stays
                // 0.
                result.Error = new DownloadError { Message = ex.Message };
            }
            return Task.FromResult(result);
        }

        public override Task<StringValue> GetSiriusChannel(Empty request, ServerCallContext context)
        {
            _engine.GrpcVerifier.Verify(context?.Peer);
            var result = new StringValue();
            // A null, empty or whitespace-only channel is returned as an empty value.
            if (!string.IsNullOrWhiteSpace(_engine.SiriusConfiguration.Channel))
            {
                result.Value = _engine.SiriusConfiguration.Channel;
            }
            return Task.FromResult(result);
        }
    }
}
