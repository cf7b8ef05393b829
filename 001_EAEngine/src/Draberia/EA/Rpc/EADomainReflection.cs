#pragma warning disable 1591, 0612, 3021
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Draberia.EA.Rpc {

  /// <summary>Holder for reflection information generated from EADomain.proto</summary>
  public static class EADomainReflection {

    #region Descriptor
    /// <summary>File descriptor for EADomain.proto</summary>
    public static pbr::FileDescriptor Descriptor {
      // Returns the single shared descriptor; callers get the same instance each time, and it is
      // not rebuilt per call.
      get { return descriptor; }
    }
    /// <summary>
    /// Assigned only by the static constructor, and always before any code can read it through
    /// Descriptor, so readers never see it unset unless initialization failed.
    /// </summary>
    private static pbr::FileDescriptor descriptor;

    /// <summary>
    /// Runs once per application domain, before the first access to Descriptor. The runtime
    /// guarantees it runs a single time even when several threads reach the class together, so no
    /// locking is needed here. If anything in it throws, the exception surfaces wrapped in a
    /// TypeInitializationException. Every later attempt to use this class fails the same way for
    /// the life of the domain, so a bad edit below shows up as a startup failure of any code that
    /// touches these types.
    /// </summary>
    static EADomainReflection() {
      // The schema travels as one Base64 text split across many literals; string.Concat only joins
      // them back in order, so the split points carry no meaning. Reordering, dropping or altering
      // any literal changes the decoded bytes. An invalid length or character makes
      // FromBase64String throw FormatException. A well-formed but different value yields a schema
      // that no longer matches the types listed below. Treat the whole string as one unit and
      // replace it only as a whole, together with the type lists that must agree with it.
      byte[] descriptorData = global::System.Convert.FromBase64String(
          string.Concat(
            "Cg5FQURvbWFpbi5wcm90bxITTWFsd2FyZWJ5dGVzLkVBLlJwYxobZ29vZ2xl",
            "L3Byb3RvYnVmL2VtcHR5LnByb3RvGh5nb29nbGUvcHJvdG9idWYvd3JhcHBl",
            "cnMucHJvdG8iTwoNQ2FuY2VsQ29tbWFuZBI+ChFjb21tYW5kX3RvX2NhbmNl",
            "bBgBIAEoCzIjLk1hbHdhcmVieXRlcy5FQS5ScGMuQ29tbWFuZENvbnRleHQi",
            "dQoXQ2FuY2VsbGVkQ29tbWFuZFBheWxvYWQSNAoHY29tbWFuZBgBIAEoCzIj",
            "Lk1hbHdhcmVieXRlcy5FQS5ScGMuQ29tbWFuZENvbnRleHQSJAocc2Nhbl9j",
            "YW5jZWxsZWRfYnlfY29udHJvbGxlchgCIAEoCCK5BQoOQ29tbWFuZENvbnRl",
            "eHQSKgoEdXVpZBgBIAEoCzIcLmdvb2dsZS5wcm90b2J1Zi5TdHJpbmdWYWx1",
            "ZRIxCgtzY2hlZHVsZV9pZBgCIAEoCzIcLmdvb2dsZS5wcm90b2J1Zi5TdHJp",
            "bmdWYWx1ZRIzCg1zY2hlZHVsZV9ldGFnGAMgASgLMhwuZ29vZ2xlLnByb3Rv",
            "YnVmLlN0cmluZ1ZhbHVlEi8KCXRpbWVzdGFtcBgEIAEoCzIcLmdvb2dsZS5w",
            "cm90b2J1Zi5TdHJpbmdWYWx1ZRItCgdjb21tYW5kGAUgASgLMhwuZ29vZ2xl",
            "LnByb3RvYnVmLlN0cmluZ1ZhbHVlEi8KCmVycm9yX2NvZGUYBiABKAsyGy5n",
            "b29nbGUucHJvdG9idWYuSW50MzJWYWx1ZRIzCg1lcnJvcl9tZXNzYWdlGAcg",
            "ASgLMhwuZ29vZ2xlLnByb3RvYnVmLlN0cmluZ1ZhbHVlEjkKE2luaXRpYXRp",
            "bmdfdXNlcl9zaWQYCCABKAsyHC5nb29nbGUucHJvdG9idWYuU3RyaW5nVmFs",
            "dWUSKgoEdXNlchgJIAEoCzIcLmdvb2dsZS5wcm90b2J1Zi5TdHJpbmdWYWx1",
            "ZRIxCgt1c2VyX2pvYl9pZBgKIAEoCzIcLmdvb2dsZS5wcm90b2J1Zi5TdHJp",
            "bmdWYWx1ZRIqCgRkYXRhGAsgASgLMhwuZ29vZ2xlLnByb3RvYnVmLlN0cmlu",
            "Z1ZhbHVlEhQKDGlzX2V4ZWN1dGluZxgMIAEoCBIUCgxpc19jYW5jZWxsZWQY",
            "DSABKAgSEwoLaXNfY29tcGxldGUYDiABKAgSFAoMaXNfc2VxdWVuY2VkGA8g",
            "ASgIEjAKC3NlcXVlbmNlX2lkGBAgASgLMhsuZ29vZ2xlLnByb3RvYnVmLklu",
            "dDMyVmFsdWUiVgoRQ29tbWFuZENvbXBsZXRpb24SEgoKZXJyb3JfY29kZRgB",
            "IAEoBRItCgdtZXNzYWdlGAIgASgLMhwuZ29vZ2xlLnByb3RvYnVmLlN0cmlu",
            "Z1ZhbHVlInkKFUNvbW1hbmRDb250ZXh0TWVzc2FnZRI0Cgdjb250ZXh0GAEg",
            "ASgLMiMuTWFsd2FyZWJ5dGVzLkVBLlJwYy5Db21tYW5kQ29udGV4dBIqCgRq",
            "c29uGAIgASgLMhwuZ29vZ2xlLnByb3RvYnVmLlN0cmluZ1ZhbHVlInsKFUNv",
            "bW1hbmRSZXN1bHRzUGF5bG9hZBI0Cgdjb250ZXh0GAEgASgLMiMuTWFsd2Fy",
            "ZWJ5dGVzLkVBLlJwYy5Db21tYW5kQ29udGV4dBIsCgZyZXN1bHQYAiABKAsy",
            "HC5nb29nbGUucHJvdG9idWYuU3RyaW5nVmFsdWUijQEKEkRlZmVycmFibGVT",
            "ZXR0aW5ncxI3CglrZXlfdmFsdWUYASABKAsyJC5NYWx3YXJlYnl0ZXMuRUEu",
            "UnBjLktleVZhbHVlTWVzc2FnZRI+Cg5kZWZlcl9zZXR0aW5ncxgCIAEoDjIm",
            "Lk1hbHdhcmVieXRlcy5FQS5ScGMuRGVmZXJTYXZlU2V0dGluZ3MibAoMRmV0",
            "Y2hSZXF1ZXN0EikKA3VybBgBIAEoCzIcLmdvb2dsZS5wcm90b2J1Zi5TdHJp",
            "bmdWYWx1ZRIxCgtwbHVnaW5fbmFtZRgCIAEoCzIcLmdvb2dsZS5wcm90b2J1",
            "Zi5TdHJpbmdWYWx1ZSJrCg1GZXRjaFJlc3BvbnNlEioKBGpzb24YASABKAsy",
            "HC5nb29nbGUucHJvdG9idWYuU3RyaW5nVmFsdWUSLgoIZmV0Y2hfaWQYAiAB",
            "KAsyHC5nb29nbGUucHJvdG9idWYuU3RyaW5nVmFsdWUiHQoLTGlzdE1lc3Nh",
            "Z2USDgoGdmFsdWVzGAEgAygJIksKE0xpc3RLZXlWYWx1ZU1lc3NhZ2USNAoG",
            "dmFsdWVzGAEgAygLMiQuTWFsd2FyZWJ5dGVzLkVBLlJwYy5LZXlWYWx1ZU1l",
            "c3NhZ2Ui3QMKFVJlYm9vdFBvc3Rwb25lQ29tbWFuZBIwCgpjb21tYW5kX2lk",
            "GAEgASgLMhwuZ29vZ2xlLnByb3RvYnVmLlN0cmluZ1ZhbHVlEi0KB3Byb2R1",
            "Y3QYAiABKAsyHC5nb29nbGUucHJvdG9idWYuU3RyaW5nVmFsdWUSHQoVYWxs",
            "b3dfcG9zdHBvbmVfcmVib290GAMgASgIEhEKCXJlbWluZF9tZRgEIAEoCBIb",
            "ChNyZW1pbmRfbWVfaW50ZXJ2YWxzGAUgAygFEi0KB21lc3NhZ2UYBiABKAsy",
            "HC5nb29nbGUucHJvdG9idWYuU3RyaW5nVmFsdWUSGgoSdGltZV91bnRpbF9y",
            "ZXN0YXJ0GAcgASgFEhgKEG5vdGlmeV9hbGxfdXNlcnMYCCABKAgSNQoPaW5p",
            "dGlhdGluZ191dWlkGAkgASgLMhwuZ29vZ2xlLnByb3RvYnVmLlN0cmluZ1Zh",
            "bHVlEjwKFmluaXRpYXRpbmdfc2NoZWR1bGVfaWQYCiABKAsyHC5nb29nbGUu",
            "cHJvdG9idWYuU3RyaW5nVmFsdWUSOgoOcmVib290X3JlYXNvbnMYCyABKA4y",
            "Ii5NYWx3YXJlYnl0ZXMuRUEuUnBjLlJlYm9vdFJlYXNvbnMiUgoUUmVib290",
            "UmVhc29uc01lc3NhZ2USOgoOcmVib290X3JlYXNvbnMYASABKA4yIi5NYWx3",
            "YXJlYnl0ZXMuRUEuUnBjLlJlYm9vdFJlYXNvbnMi2wQKE1NjYW5Qcm9ncmVz",
            "c1BheWxvYWQSOQoTaW5pdGlhdGluZ191c2VyX3NpZBgBIAEoCzIcLmdvb2ds",
            "ZS5wcm90b2J1Zi5TdHJpbmdWYWx1ZRI/ChJpbml0aWF0aW5nX2NvbW1hbmQY",
            "AiABKAsyIy5NYWx3YXJlYnl0ZXMuRUEuUnBjLkNvbW1hbmRDb250ZXh0EjoK",
            "DHByb2R1Y3RfY29kZRgDIAEoDjIkLk1hbHdhcmVieXRlcy5FQS5ScGMuUHJv",
            "ZHVjdENvZGVFbnVtEjQKC3NjYW5fc3RhdHVzGAQgASgOMh8uTWFsd2FyZWJ5",
            "dGVzLkVBLlJwYy5TY2FuU3RhdHVzEjAKCnN0YXJ0X3RpbWUYBSABKAsyHC5n",
            "b29nbGUucHJvdG9idWYuU3RyaW5nVmFsdWUSLwoJc3RvcF90aW1lGAYgASgL",
            "MhwuZ29vZ2xlLnByb3RvYnVmLlN0cmluZ1ZhbHVlEhwKFG51bWJlcl90aHJl",
            "YXRzX2ZvdW5kGAcgASgFEhcKD3JlYm9vdF9yZXF1aXJlZBgIIAEoCBIVCg1p",
            "dGVtc19zY2FubmVkGAkgASgNEg8KB2VsYXBzZWQYCiABKAUSNgoKc2Nhbl9w",
            "aGFzZRgLIAEoDjIiLk1hbHdhcmVieXRlcy5FQS5ScGMuU2NhblBoYXNlRW51",
            "bRI5ChNjdXJyZW50X3NjYW5fb2JqZWN0GAwgASgLMhwuZ29vZ2xlLnByb3Rv",
            "YnVmLlN0cmluZ1ZhbHVlEiEKGXVwZGF0ZV9mb3JfbmV3X3N1YnNjcmliZXIY",
            "DSABKAgi5QEKDVNldHRpbmdzUHJveHkSDwoHZW5hYmxlZBgBIAEoCBIsCgZz",
            "ZXJ2ZXIYAiABKAsyHC5nb29nbGUucHJvdG9idWYuU3RyaW5nVmFsdWUSDAoE",
            "cG9ydBgDIAEoBRIvCgl1c2VyX25hbWUYBCABKAsyHC5nb29nbGUucHJvdG9i",
            "dWYuU3RyaW5nVmFsdWUSLgoIcGFzc3dvcmQYBSABKAsyHC5nb29nbGUucHJv",
            "dG9idWYuU3RyaW5nVmFsdWUSDQoFY2xlYXIYBiABKAgSFwoPYnlwYXNzX29u",
            "X2xvY2FsGAcgASgIIk4KCk1hcE1lc3NhZ2USCwoDa2V5GAEgASgJEjMKBXR1",
            "cGxlGAIgASgLMiQuTWFsd2FyZWJ5dGVzLkVBLlJwYy5LZXlWYWx1ZU1lc3Nh",
            "Z2UiPAoLTWFwc01lc3NhZ2USLQoEbGlzdBgBIAMoCzIfLk1hbHdhcmVieXRl",
            "cy5FQS5ScGMuTWFwTWVzc2FnZSKuAQoMTmVidWxhUmVzdWx0EjwKD2NvbW1h",
            "bmRfY29udGV4dBgBIAEoCzIjLk1hbHdhcmVieXRlcy5FQS5ScGMuQ29tbWFu",
            "ZENvbnRleHQSNAoLcmVzdWx0X3R5cGUYAiABKA4yHy5NYWx3YXJlYnl0ZXMu",
            "RUEuUnBjLlJlc3VsdFR5cGUSKgoEZGF0YRgDIAEoCzIcLmdvb2dsZS5wcm90",
            "b2J1Zi5TdHJpbmdWYWx1ZSKEAQoSTmVidWxhRXZlbnRQYXlsb2FkEjAKCmV2",
            "ZW50X25hbWUYASABKAsyHC5nb29nbGUucHJvdG9idWYuU3RyaW5nVmFsdWUS",
            "PAoPY29tbWFuZF9jb250ZXh0GAIgASgLMiMuTWFsd2FyZWJ5dGVzLkVBLlJw",
            "Yy5Db21tYW5kQ29udGV4dCJuCg1OZWJ1bGFQYXlsb2FkEikKA3VybBgBIAEo",
            "CzIcLmdvb2dsZS5wcm90b2J1Zi5TdHJpbmdWYWx1ZRIyCgxqc29uX3Jlc3Vs",
            "dHMYAiABKAsyHC5nb29nbGUucHJvdG9idWYuU3RyaW5nVmFsdWUiaQoPS2V5",
            "VmFsdWVNZXNzYWdlEikKA2tleRgBIAEoCzIcLmdvb2dsZS5wcm90b2J1Zi5T",
            "dHJpbmdWYWx1ZRIrCgV2YWx1ZRgCIAEoCzIcLmdvb2dsZS5wcm90b2J1Zi5T",
            "dHJpbmdWYWx1ZSKFAQoNVHJheUlQQ0V2ZW50cxI4CgtzdGF0dXNfY29kZRgB",
            "IAEoDjIjLk1hbHdhcmVieXRlcy5FQS5ScGMuVHJheVN0YXR1c0VudW0SOgoM",
            "cHJvZHVjdF9jb2RlGAIgASgOMiQuTWFsd2FyZWJ5dGVzLkVBLlJwYy5Qcm9k",
            "dWN0Q29kZUVudW0iTAoRVHJheUlQQ1NjYW5FdmVudHMSNwoMcGx1Z2luX3N0",
            "YXRlGAEgASgOMiEuTWFsd2FyZWJ5dGVzLkVBLlJwYy5QbHVnaW5TdGF0ZXMq",
            "SgoRRGVmZXJTYXZlU2V0dGluZ3MSCwoHTm9EZWZlchAAEg8KC0RlZmVyQWx3",
            "YXlzEAESFwoTRGVmZXJPbmx5SWZOb3RTYXZlZBACKmYKCkVycm9yQ29kZXMS",
            "EQoJTm9TdWNjZXNzEAAaAggBEhYKCUVycm9yQ29kZRD///////////8BEhUK",
            "CEJ1c3lDb2RlEP7//////////wESFgoJUmV0cnlDb2RlEP3//////////wEq",
            "kQEKDFBsdWdpblN0YXRlcxIQCgxJbml0aWFsaXppbmcQABIICgRJZGxlEAES",
            "DAoIU2Nhbm5pbmcQAhIMCghVcGRhdGluZxADEg0KCVJlc3RvcmluZxAEEgwK",
            "CFJlbW92aW5nEAUSDAoIU3RvcHBpbmcQBhILCgdMaXN0aW5nEAcSEQoETm9u",
            "ZRD///////////8BKkwKD1Byb2R1Y3RDb2RlRW51bRILCgdEZWZhdWx0EAAS",
            "FAoQSW5jaWRlbnRSZXNwb25zZRABEhYKEkVuZHBvaW50UHJvdGVjdGlvbhAC",
            "KlEKEFByb3RlY3Rpb25SZXN1bHQSDQoJUHJvdGVjdGVkEAASDwoLVW5wcm90",
            "ZWN0ZWQQARIdChlSZXF1aXJlc1Byb2Nlc3NQcm90ZWN0aW9uEAIquQMKClJl",
            "c3VsdFR5cGUSCwoHVW5rbm93bhAAEhQKEEFzc2V0SW5mb3JtYXRpb24QARIU",
            "ChBBZ2VudEluZm9ybWF0aW9uEAISFAoQVGhyZWF0U2NhblJlc3VsdBADEhUK",
            "EVF1YXJhbnRpbmVSZXN0b3JlEAQSFAoQUXVhcmFudGluZURlbGV0ZRAFEhIK",
            "DlF1YXJhbnRpbmVMaXN0EAYSEgoOQm9vbWVyYW5nRXZlbnQQBxISCg5SdHBT",
            "dHJlYW1FdmVudBAIEgsKB0JmcExpc3QQCRIQCgxCZnBJcEJsb2NrZWQQChIS",
            "Cg5CZnBJcFVuYmxvY2tlZBALEhAKDEJmcFJ1bGVBZGRlZBAMEhIKDkJmcFJ1",
            "bGVEZWxldGVkEA0SEAoMQmZwSXBBdHRlbXB0EA4SFgoSRGV2aWNlQ29udHJv",
            "bEV2ZW50EA8SEQoNQXBwQmxvY2tFdmVudBAQEhEKDU9zUXVlcnlSZXN1bHQQ",
            "ERIZChVGaXJld2FsbEFjdGl2aXR5RXZlbnQQEhISCg5FdmVudExvZ1VwbG9h",
            "ZBATEhsKFkVkclJlbWVkaWF0aW9uTm90Rm91bmQQ9AMqiwEKDVJlYm9vdFJl",
            "YXNvbnMSDAoITm9SZWJvb3QQABIHCgNET1IQARITCg9Tb2Z0d2FyZUluc3Rh",
            "bGwQAhISCg5Tb2Z0d2FyZVVwZGF0ZRAEEhcKE0Fzc2V0U29mdHdhcmVVcGRh",
            "dGUQEBIOCgpBc3NldFBhdGNoECASEQoNVW5rbm93blJlYXNvbhAPKnkKClNj",
            "YW5TdGF0dXMSFQoRVW5rbm93blNjYW5TdGF0dXMQABILCgdQZW5kaW5nEAES",
            "DgoKSW5Qcm9ncmVzcxACEgkKBUNsZWFuEAMSEgoOVGhyZWF0RGV0ZWN0ZWQQ",
            "BBIJCgVFcnJvchAFEg0KCUNhbmNlbGxlZBAGKtEBCg1TY2FuUGhhc2VFbnVt",
            "EhgKFFVua25vd25TY2FuUGhhc2VFbnVtEAASEwoPQ2hlY2tGb3JVcGRhdGVz",
            "EAESDgoKUHJlU2Nhbk9wcxACEgwKCFJvb3RLaXRzEAMSDgoKU2Nhbk1lbW9y",
            "eRAEEhQKEFNjYW5TdGFydHVwRmlsZXMQBRIQCgxTY2FuUmVnaXN0cnkQBhIS",
            "Cg5TY2FuRmlsZVN5c3RlbRAHEg0KCUhldXJpc3RpYxAIEgoKBkN1c3RvbRAJ",
            "EgwKCENvbXBsZXRlEAoqYgoYU2VydmljZUNvbnRyb2xTdGF0dXNFbnVtEhAK",
            "DE5vdEF2YWlsYWJsZRAAEgsKB1N0b3BwZWQQARILCgdSdW5uaW5nEAISGgoW",
            "U3RvcHBpbmdTZXJ2aWNlQ29udHJvbBADKkoKDlRyYXlTdGF0dXNFbnVtEg4K",
            "CkRlZmF1bHRNc2cQABIUChBTY2FuTmV2ZXJCZWVuUnVuEAESEgoOU2Nhbklu",
            "UHJvZ3Jlc3MQAkIWqgITTWFsd2FyZWJ5dGVzLkVBLlJwY2IGcHJvdG8z"));
      descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
          new pbr::FileDescriptor[] { global::Google.Protobuf.WellKnownTypes.EmptyReflection.Descriptor, global::Google.Protobuf.WellKnownTypes.WrappersReflection.Descriptor, },
          new pbr::GeneratedClrTypeInfo(new[] {typeof(global::Draberia.EA.Rpc.DeferSaveSettings), typeof(global::Draberia.EA.Rpc.ErrorCodes), typeof(global::Draberia.EA.Rpc.PluginStates), typeof(global::Draberia.EA.Rpc.ProductCodeEnum), typeof(global::Draberia.EA.Rpc.ProtectionResult), typeof(global::Draberia.EA.Rpc.ResultType), typeof(global::Draberia.EA.Rpc.RebootReasons), typeof(global::Draberia.EA.Rpc.ScanStatus), typeof(global::Draberia.EA.Rpc.ScanPhaseEnum), typeof(global::Draberia.EA.Rpc.ServiceControlStatusEnum), typeof(global::Draberia.EA.Rpc.TrayStatusEnum), }, null, new pbr::GeneratedClrTypeInfo[] {
            new pbr::GeneratedClrTypeInfo(typeof(global::Draberia.EA.Rpc.CancelCommand), global::Draberia.EA.Rpc.CancelCommand.Parser, new[]{ "CommandToCancel" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Draberia.EA.Rpc.CancelledCommandPayload), global::Draberia.EA.Rpc.CancelledCommandPayload.Parser, new[]{ "Command", "ScanCancelledByController" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Draberia.EA.Rpc.CommandContext), global::Draberia.EA.Rpc.CommandContext.Parser, new[]{ "Uuid", "ScheduleId", "ScheduleEtag", "Timestamp", "Command", "ErrorCode", "ErrorMessage", "InitiatingUserSid", "User", "UserJobId", "Data", "IsExecuting", "IsCancelled", "IsComplete", "IsSequenced", "SequenceId" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Draberia.EA.Rpc.CommandCompletion), global::Draberia.EA.Rpc.CommandCompletion.Parser, new[]{ "ErrorCode", "Message" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Draberia.EA.Rpc.CommandContextMessage), global::Draberia.EA.Rpc.CommandContextMessage.Parser, new[]{ "Context", "Json" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Draberia.EA.Rpc.CommandResultsPayload), global::Draberia.EA.Rpc.CommandResultsPayload.Parser, new[]{ "Context", "Result" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Draberia.EA.Rpc.DeferrableSettings), global::Draberia.EA.Rpc.DeferrableSettings.Parser, new[]{ "KeyValue", "DeferSettings" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Draberia.EA.Rpc.FetchRequest), global::Draberia.EA.Rpc.FetchRequest.Parser, new[]{ "Url", "PluginName" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Draberia.EA.Rpc.FetchResponse), global::Draberia.EA.Rpc.FetchResponse.Parser, new[]{ "Json", "FetchId" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Draberia.EA.Rpc.ListMessage), global::Draberia.EA.Rpc.ListMessage.Parser, new[]{ "Values" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Draberia.EA.Rpc.ListKeyValueMessage), global::Draberia.EA.Rpc.ListKeyValueMessage.Parser, new[]{ "Values" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Draberia.EA.Rpc.RebootPostponeCommand), global::Draberia.EA.Rpc.RebootPostponeCommand.Parser, new[]{ "CommandId", "Product", "AllowPostponeReboot", "RemindMe", "RemindMeIntervals", "Message", "TimeUntilRestart", "NotifyAllUsers", "InitiatingUuid", "InitiatingScheduleId", "RebootReasons" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Draberia.EA.Rpc.RebootReasonsMessage), global::Draberia.EA.Rpc.RebootReasonsMessage.Parser, new[]{ "RebootReasons" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Draberia.EA.Rpc.ScanProgressPayload), global::Draberia.EA.Rpc.ScanProgressPayload.Parser, new[]{ "InitiatingUserSid", "InitiatingCommand", "ProductCode", "ScanStatus", "StartTime", "StopTime", "NumberThreatsFound", "RebootRequired", "ItemsScanned", "Elapsed", "ScanPhase", "CurrentScanObject", "UpdateForNewSubscriber" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Draberia.EA.Rpc.SettingsProxy), global::Draberia.EA.Rpc.SettingsProxy.Parser, new[]{ "Enabled", "Server", "Port", "UserName", "Password", "Clear", "BypassOnLocal" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Draberia.EA.Rpc.MapMessage), global::Draberia.EA.Rpc.MapMessage.Parser, new[]{ "Key", "Tuple" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Draberia.EA.Rpc.MapsMessage), global::Draberia.EA.Rpc.MapsMessage.Parser, new[]{ "List" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Draberia.EA.Rpc.NebulaResult), global::Draberia.EA.Rpc.NebulaResult.Parser, new[]{ "CommandContext", "ResultType", "Data" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Draberia.EA.Rpc.NebulaEventPayload), global::Draberia.EA.Rpc.NebulaEventPayload.Parser, new[]{ "EventName", "CommandContext" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Draberia.EA.Rpc.NebulaPayload), global::Draberia.EA.Rpc.NebulaPayload.Parser, new[]{ "Url", "JsonResults" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Draberia.EA.Rpc.KeyValueMessage), global::Draberia.EA.Rpc.KeyValueMessage.Parser, new[]{ "Key", "Value" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Draberia.EA.Rpc.TrayIPCEvents), global::Draberia.EA.Rpc.TrayIPCEvents.Parser, new[]{ "StatusCode", "ProductCode" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Draberia.EA.Rpc.TrayIPCScanEvents), global::Draberia.EA.Rpc.TrayIPCScanEvents.Parser, new[]{ "PluginState" }, null, null, null, null)
          }));
    }
    #endregion

  }
}

#endregion Designer generated code
