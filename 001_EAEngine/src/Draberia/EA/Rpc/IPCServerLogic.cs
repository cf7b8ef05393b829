using System;
using System.CodeDom.Compiler;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Google.Protobuf;
using Grpc.Core;
using Empty = Google.Protobuf.WellKnownTypes.Empty;

namespace Draberia.EA.Rpc
{
    #region ELAM management
    public static class IManageELAM
    {
        private static readonly string __ServiceName = "Draberia.EA.Rpc.IManageELAM";

        [GeneratedCode("grpc_csharp_plugin", null)]
        private static void __Helper_SerializeMessage(IMessage message, SerializationContext context)
        {
            if (message is IBufferMessage)
            {
                context.SetPayloadLength(message.CalculateSize());
                message.WriteTo(context.GetBufferWriter());
                context.Complete();
                return;
            }
            context.Complete(message.ToByteArray());
        }

        [GeneratedCode("grpc_csharp_plugin", null)]
        private static class __Helper_MessageCache<T>
        {
            public static readonly bool IsBufferMessage = typeof(IBufferMessage).GetTypeInfo().IsAssignableFrom(typeof(T));
        }

        [GeneratedCode("grpc_csharp_plugin", null)]
        private static T __Helper_DeserializeMessage<T>(DeserializationContext context, MessageParser<T> parser) where T : IMessage<T>
        {
            if (__Helper_MessageCache<T>.IsBufferMessage)
            {
                return parser.ParseFrom(context.PayloadAsReadOnlySequence());
            }
            return parser.ParseFrom(context.PayloadAsNewBuffer());
        }

        [GeneratedCode("grpc_csharp_plugin", null)]
        private static readonly Marshaller<Empty> __Marshaller_google_protobuf_Empty =
            Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, Empty.Parser));

        [GeneratedCode("grpc_csharp_plugin", null)]
        private static readonly Method<Empty, Empty> __Method_BeforeUpdateApplied = new Method<Empty, Empty>(
            MethodType.Unary,
            __ServiceName,
            "BeforeUpdateApplied",
            __Marshaller_google_protobuf_Empty,
            __Marshaller_google_protobuf_Empty);

        [GeneratedCode("grpc_csharp_plugin", null)]
        private static readonly Method<Empty, Empty> __Method_AfterUpdateApplied = new Method<Empty, Empty>(
            MethodType.Unary,
            __ServiceName,
            "AfterUpdateApplied",
            __Marshaller_google_protobuf_Empty,
            __Marshaller_google_protobuf_Empty);

        /// <summary>Service descriptor</summary>
        public static Google.Protobuf.Reflection.ServiceDescriptor Descriptor
        {
            get { return IEAEngineReflection.Descriptor.Services[6]; }
        }

        /// <summary>Base class for server-side implementations of IManageELAM</summary>
        [BindServiceMethod(typeof(IManageELAM), "BindService")]
        public abstract class IManageELAMBase
        {
            /// <summary>
            /// Called before an update is applied. Only required for platforms that update the engine with ELAM drivers.
            /// </summary>
            /// <param name="request">Empty request</param>
            /// <param name="context">Server call context</param>
            /// <returns>Empty Response</returns>
            [GeneratedCode("grpc_csharp_plugin", null)]
            public virtual Task<Empty> BeforeUpdateApplied(Empty request, ServerCallContext context)
            {
                throw new RpcException(new Status(StatusCode.Unimplemented, ""));
            }

            /// <summary>
            /// Called after an update is applied. Only required for platforms that update the engine with ELAM drivers.
            /// </summary>
            /// <param name="request">Empty request</param>
            /// <param name="context">Server call context</param>
            /// <returns>Empty Response</returns>
            [GeneratedCode("grpc_csharp_plugin", null)]
            public virtual Task<Empty> AfterUpdateApplied(Empty request, ServerCallContext context)
            {
                throw new RpcException(new Status(StatusCode.Unimplemented, ""));
            }
        }

        /// <summary>Client for IManageELAM</summary>
        public class IManageELAMClient : ClientBase<IManageELAMClient>
        {
            [GeneratedCode("grpc_csharp_plugin", null)]
            public IManageELAMClient(ChannelBase channel) : base(channel)
            {
            }

            [GeneratedCode("grpc_csharp_plugin", null)]
            public IManageELAMClient(CallInvoker callInvoker) : base(callInvoker)
            {
            }

            [GeneratedCode("grpc_csharp_plugin", null)]
            protected IManageELAMClient() : base()
            {
            }

            [GeneratedCode("grpc_csharp_plugin", null)]
            protected IManageELAMClient(ClientBaseConfiguration configuration) : base(configuration)
            {
            }

            [GeneratedCode("grpc_csharp_plugin", null)]
            public virtual Empty BeforeUpdateApplied(Empty request, Metadata headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default(CancellationToken))
            {
                return BeforeUpdateApplied(request, new CallOptions(headers, deadline, cancellationToken));
            }

            [GeneratedCode("grpc_csharp_plugin", null)]
            public virtual Empty BeforeUpdateApplied(Empty request, CallOptions options)
            {
                return CallInvoker.BlockingUnaryCall(__Method_BeforeUpdateApplied, null, options, request);
            }

            [GeneratedCode("grpc_csharp_plugin", null)]
            public virtual AsyncUnaryCall<Empty> BeforeUpdateAppliedAsync(Empty request, Metadata headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default(CancellationToken))
            {
                return BeforeUpdateAppliedAsync(request, new CallOptions(headers, deadline, cancellationToken));
            }

            [GeneratedCode("grpc_csharp_plugin", null)]
            public virtual AsyncUnaryCall<Empty> BeforeUpdateAppliedAsync(Empty request, CallOptions options)
            {
                return CallInvoker.AsyncUnaryCall(__Method_BeforeUpdateApplied, null, options, request);
            }

            [GeneratedCode("grpc_csharp_plugin", null)]
            public virtual Empty AfterUpdateApplied(Empty request, Metadata headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default(CancellationToken))
            {
                return AfterUpdateApplied(request, new CallOptions(headers, deadline, cancellationToken));
            }

            [GeneratedCode("grpc_csharp_plugin", null)]
            public virtual Empty AfterUpdateApplied(Empty request, CallOptions options)
            {
                return CallInvoker.BlockingUnaryCall(__Method_AfterUpdateApplied, null, options, request);
            }

            [GeneratedCode("grpc_csharp_plugin", null)]
            public virtual AsyncUnaryCall<Empty> AfterUpdateAppliedAsync(Empty request, Metadata headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default(CancellationToken))
            {
                return AfterUpdateAppliedAsync(request, new CallOptions(headers, deadline, cancellationToken));
            }

            [GeneratedCode("grpc_csharp_plugin", null)]
            public virtual AsyncUnaryCall<Empty> AfterUpdateAppliedAsync(Empty request, CallOptions options)
            {
                return CallInvoker.AsyncUnaryCall(__Method_AfterUpdateApplied, null, options, request);
            }

            [GeneratedCode("grpc_csharp_plugin", null)]
            protected override IManageELAMClient NewInstance(ClientBaseConfiguration configuration)
            {
                return new IManageELAMClient(configuration);
            }
        }

        [GeneratedCode("grpc_csharp_plugin", null)]
        public static ServerServiceDefinition BindService(IManageELAMBase serviceImpl)
        {
            return ServerServiceDefinition.CreateBuilder()
                .AddMethod(__Method_BeforeUpdateApplied, serviceImpl.BeforeUpdateApplied)
                .AddMethod(__Method_AfterUpdateApplied, serviceImpl.AfterUpdateApplied)
                .Build();
        }

        [GeneratedCode("grpc_csharp_plugin", null)]
        public static void BindService(ServiceBinderBase serviceBinder, IManageELAMBase serviceImpl)
        {
            serviceBinder.AddMethod(__Method_BeforeUpdateApplied, serviceImpl == null ? null : new UnaryServerMethod<Empty, Empty>(serviceImpl.BeforeUpdateApplied));
            serviceBinder.AddMethod(__Method_AfterUpdateApplied, serviceImpl == null ? null : new UnaryServerMethod<Empty, Empty>(serviceImpl.AfterUpdateApplied));
        }
    }
    #endregion

    #region URI Host exclusions
    /// <summary>
    /// Manages the uri host exclusions exchanged between the web protection service and ea engine
    /// </summary>
    public static class IEAEngineHasUriHostExclusions
    {
        private static readonly string __ServiceName = "Draberia.EA.Rpc.IEAEngineHasUriHostExclusions";

        [GeneratedCode("grpc_csharp_plugin", null)]
        private static void __Helper_SerializeMessage(IMessage message, SerializationContext context)
        {
            if (message is IBufferMessage)
            {
                context.SetPayloadLength(message.CalculateSize());
                message.WriteTo(context.GetBufferWriter());
                context.Complete();
                return;
            }
            context.Complete(message.ToByteArray());
        }

        [GeneratedCode("grpc_csharp_plugin", null)]
        private static class __Helper_MessageCache<T>
        {
            public static readonly bool IsBufferMessage = typeof(IBufferMessage).GetTypeInfo().IsAssignableFrom(typeof(T));
        }

        [GeneratedCode("grpc_csharp_plugin", null)]
        private static T __Helper_DeserializeMessage<T>(DeserializationContext context, MessageParser<T> parser) where T : IMessage<T>
        {
            if (__Helper_MessageCache<T>.IsBufferMessage)
            {
                return parser.ParseFrom(context.PayloadAsReadOnlySequence());
            }
            return parser.ParseFrom(context.PayloadAsNewBuffer());
        }

        [GeneratedCode("grpc_csharp_plugin", null)]
        private static readonly Marshaller<Empty> __Marshaller_google_protobuf_Empty =
            Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, Empty.Parser));

        [GeneratedCode("grpc_csharp_plugin", null)]
        private static readonly Marshaller<ListMessage> __Marshaller_Draberia_EA_Rpc_ListMessage =
            Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, ListMessage.Parser));

        [GeneratedCode("grpc_csharp_plugin", null)]
        private static readonly Method<Empty, ListMessage> __Method_GetUriHosts = new Method<Empty, ListMessage>(
            MethodType.Unary,
            __ServiceName,
            "GetUriHosts",
            __Marshaller_google_protobuf_Empty,
            __Marshaller_Draberia_EA_Rpc_ListMessage);

        [GeneratedCode("grpc_csharp_plugin", null)]
        private static readonly Method<ListMessage, Empty> __Method_AddUriHosts = new Method<ListMessage, Empty>(
            MethodType.Unary,
            __ServiceName,
            "AddUriHosts",
            __Marshaller_Draberia_EA_Rpc_ListMessage,
            __Marshaller_google_protobuf_Empty);

        /// <summary>Service descriptor</summary>
        public static Google.Protobuf.Reflection.ServiceDescriptor Descriptor
        {
            get { return IEAEngineReflection.Descriptor.Services[7]; }
        }

        /// <summary>Base class for server-side implementations of IEAEngineHasUriHostExclusions</summary>
        [BindServiceMethod(typeof(IEAEngineHasUriHostExclusions), "BindService")]
        public abstract class IEAEngineHasUriHostExclusionsBase
        {
            /// <summary>
            /// Gets the list of web protection host exclusions 
            /// </summary>
            /// <param name="request">Empty request</param>
            /// <param name="context">Server call context</param>
            /// <returns>ListMessage</returns>
            [GeneratedCode("grpc_csharp_plugin", null)]
            public virtual Task<ListMessage> GetUriHosts(Empty request, ServerCallContext context)
            {
                throw new RpcException(new Status(StatusCode.Unimplemented, ""));
            }

            /// <summary>
            /// Sets the list of web protection host exclusions 
            /// </summary>
            /// <param name="request">List of host exclusions</param>
            /// <param name="context">Server call context</param>
            /// <returns>Empty Response</returns>
            [GeneratedCode("grpc_csharp_plugin", null)]
            public virtual Task<Empty> AddUriHosts(ListMessage request, ServerCallContext context)
            {
                throw new RpcException(new Status(StatusCode.Unimplemented, ""));
            }
        }

        /// <summary>Client for IEAEngineHasUriHostExclusions</summary>
        public class IEAEngineHasUriHostExclusionsClient : ClientBase<IEAEngineHasUriHostExclusionsClient>
        {
            [GeneratedCode("grpc_csharp_plugin", null)]
            public IEAEngineHasUriHostExclusionsClient(ChannelBase channel) : base(channel)
            {
            }

            [GeneratedCode("grpc_csharp_plugin", null)]
            public IEAEngineHasUriHostExclusionsClient(CallInvoker callInvoker) : base(callInvoker)
            {
            }

            [GeneratedCode("grpc_csharp_plugin", null)]
            protected IEAEngineHasUriHostExclusionsClient() : base()
            {
            }

            [GeneratedCode("grpc_csharp_plugin", null)]
            protected IEAEngineHasUriHostExclusionsClient(ClientBaseConfiguration configuration) : base(configuration)
            {
            }

            [GeneratedCode("grpc_csharp_plugin", null)]
            public virtual ListMessage GetUriHosts(Empty request, Metadata headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default(CancellationToken))
            {
                return GetUriHosts(request, new CallOptions(headers, deadline, cancellationToken));
            }

            [GeneratedCode("grpc_csharp_plugin", null)]
            public virtual ListMessage GetUriHosts(Empty request, CallOptions options)
            {
                return CallInvoker.BlockingUnaryCall(__Method_GetUriHosts, null, options, request);
            }

            [GeneratedCode("grpc_csharp_plugin", null)]
            public virtual AsyncUnaryCall<ListMessage> GetUriHostsAsync(Empty request, Metadata headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default(CancellationToken))
            {
                return GetUriHostsAsync(request, new CallOptions(headers, deadline, cancellationToken));
            }

            [GeneratedCode("grpc_csharp_plugin", null)]
            public virtual AsyncUnaryCall<ListMessage> GetUriHostsAsync(Empty request, CallOptions options)
            {
                return CallInvoker.AsyncUnaryCall(__Method_GetUriHosts, null, options, request);
            }

            [GeneratedCode("grpc_csharp_plugin", null)]
            public virtual Empty AddUriHosts(ListMessage request, Metadata headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default(CancellationToken))
            {
                return AddUriHosts(request, new CallOptions(headers, deadline, cancellationToken));
            }

            [GeneratedCode("grpc_csharp_plugin", null)]
            public virtual Empty AddUriHosts(ListMessage request, CallOptions options)
            {
                return CallInvoker.BlockingUnaryCall(__Method_AddUriHosts, null, options, request);
            }

            [GeneratedCode("grpc_csharp_plugin", null)]
            public virtual AsyncUnaryCall<Empty> AddUriHostsAsync(ListMessage request, Metadata headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default(CancellationToken))
            {
                return AddUriHostsAsync(request, new CallOptions(headers, deadline, cancellationToken));
            }

            [GeneratedCode("grpc_csharp_plugin", null)]
            public virtual AsyncUnaryCall<Empty> AddUriHostsAsync(ListMessage request, CallOptions options)
            {
                return CallInvoker.AsyncUnaryCall(__Method_AddUriHosts, null, options, request);
            }

            [GeneratedCode("grpc_csharp_plugin", null)]
            protected override IEAEngineHasUriHostExclusionsClient NewInstance(ClientBaseConfiguration configuration)
            {
                return new IEAEngineHasUriHostExclusionsClient(configuration);
            }
        }

        [GeneratedCode("grpc_csharp_plugin", null)]
        public static ServerServiceDefinition BindService(IEAEngineHasUriHostExclusionsBase serviceImpl)
        {
            return ServerServiceDefinition.CreateBuilder()
                .AddMethod(__Method_GetUriHosts, serviceImpl.GetUriHosts)
                .AddMethod(__Method_AddUriHosts, serviceImpl.AddUriHosts)
                .Build();
        }

        [GeneratedCode("grpc_csharp_plugin", null)]
        public static void BindService(ServiceBinderBase serviceBinder, IEAEngineHasUriHostExclusionsBase serviceImpl)
        {
            serviceBinder.AddMethod(__Method_GetUriHosts, serviceImpl == null ? null : new UnaryServerMethod<Empty, ListMessage>(serviceImpl.GetUriHosts));
            serviceBinder.AddMethod(__Method_AddUriHosts, serviceImpl == null ? null : new UnaryServerMethod<ListMessage, Empty>(serviceImpl.AddUriHosts));
        }
    }
    #endregion
}
