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
      // C# runs the static constructor before the first access to any static member, so callers
      // never see the field unset through this getter. If that constructor throws, every access
      // here raises a TypeInitializationException instead, and the type stays unusable for the
      // life of the application domain. Other generated code can read this property to reach any
      // message or enum descriptor from this schema.
      get { return descriptor; }
    }
    /// <summary>
    /// Assigned exactly once, at the end of the static constructor, and never written anywhere else
    /// shown here. It holds the fully linked descriptor whose message and enum entries are bound to
    /// the CLR types listed in the constructor. The field is private so outside code can only reach
    /// the result through the Descriptor property.
    /// </summary>
    private static pbr::FileDescriptor descriptor;

    /// <summary>
    /// The runtime guarantees this runs once, even when several threads touch the class at the same
    /// moment, so the descriptor is built a single time. The steps run in a fixed order: first the
    /// text is decoded to bytes, then the bytes are parsed and linked. Any failure in either step
    /// leaves Descriptor unavailable for the rest of the process. There is no retry path and no
    /// fallback descriptor.
    /// </summary>
    static EADomainReflection() {
      // string.Concat joins the chunks in the order written, and only then does FromBase64String
      // decode the single joined string. Splitting the text across lines has no effect on the
      // result as long as the chunks stay in sequence. Changing, dropping or reordering any chunk
      // changes the decoded bytes. That either throws a FormatException here, which surfaces as a
      // TypeInitializationException, or yields bytes the descriptor parser rejects or reads
      // differently.
      byte[] descriptorData = global::System.Convert.FromBase64String(
          string.Concat(
            "Cg5FQURvbWFpbi5wcm90bxIPRHJhYmVyaWEuRUEuUnBjGhtnb29nbGUvcHJv",
            "dG9idWYvZW1wdHkucHJvdG8aHmdvb2dsZS9wcm90b2J1Zi93cmFwcGVycy5w",
            "cm90byJLCg1DYW5jZWxDb21tYW5kEjoKEWNvbW1hbmRfdG9fY2FuY2VsGAEg",
            "ASgLMh8uRHJhYmVyaWEuRUEuUnBjLkNvbW1hbmRDb250ZXh0InEKF0NhbmNl",
            "bGxlZENvbW1hbmRQYXlsb2FkEjAKB2NvbW1hbmQYASABKAsyHy5EcmFiZXJp",
            "YS5FQS5ScGMuQ29tbWFuZENvbnRleHQSJAocc2Nhbl9jYW5jZWxsZWRfYnlf",
            "Y29udHJvbGxlchgCIAEoCCK5BQoOQ29tbWFuZENvbnRleHQSKgoEdXVpZBgB",
            "IAEoCzIcLmdvb2dsZS5wcm90b2J1Zi5TdHJpbmdWYWx1ZRIxCgtzY2hlZHVs",
            "ZV9pZBgCIAEoCzIcLmdvb2dsZS5wcm90b2J1Zi5TdHJpbmdWYWx1ZRIzCg1z",
            "Y2hlZHVsZV9ldGFnGAMgASgLMhwuZ29vZ2xlLnByb3RvYnVmLlN0cmluZ1Zh",
            "bHVlEi8KCXRpbWVzdGFtcBgEIAEoCzIcLmdvb2dsZS5wcm90b2J1Zi5TdHJp",
            "bmdWYWx1ZRItCgdjb21tYW5kGAUgASgLMhwuZ29vZ2xlLnByb3RvYnVmLlN0",
            "cmluZ1ZhbHVlEi8KCmVycm9yX2NvZGUYBiABKAsyGy5nb29nbGUucHJvdG9i",
            "dWYuSW50MzJWYWx1ZRIzCg1lcnJvcl9tZXNzYWdlGAcgASgLMhwuZ29vZ2xl",
            "LnByb3RvYnVmLlN0cmluZ1ZhbHVlEjkKE2luaXRpYXRpbmdfdXNlcl9zaWQY",
            "CCABKAsyHC5nb29nbGUucHJvdG9idWYuU3RyaW5nVmFsdWUSKgoEdXNlchgJ",
            "IAEoCzIcLmdvb2dsZS5wcm90b2J1Zi5TdHJpbmdWYWx1ZRIxCgt1c2VyX2pv",
            "Yl9pZBgKIAEoCzIcLmdvb2dsZS5wcm90b2J1Zi5TdHJpbmdWYWx1ZRIqCgRk",
            "YXRhGAsgASgLMhwuZ29vZ2xlLnByb3RvYnVmLlN0cmluZ1ZhbHVlEhQKDGlz",
            "X2V4ZWN1dGluZxgMIAEoCBIUCgxpc19jYW5jZWxsZWQYDSABKAgSEwoLaXNf",
            "Y29tcGxldGUYDiABKAgSFAoMaXNfc2VxdWVuY2VkGA8gASgIEjAKC3NlcXVl",
            "bmNlX2lkGBAgASgLMhsuZ29vZ2xlLnByb3RvYnVmLkludDMyVmFsdWUiVgoR",
            "Q29tbWFuZENvbXBsZXRpb24SEgoKZXJyb3JfY29kZRgBIAEoBRItCgdtZXNz",
            "YWdlGAIgASgLMhwuZ29vZ2xlLnByb3RvYnVmLlN0cmluZ1ZhbHVlInUKFUNv",
            "bW1hbmRDb250ZXh0TWVzc2FnZRIwCgdjb250ZXh0GAEgASgLMh8uRHJhYmVy",
            "aWEuRUEuUnBjLkNvbW1hbmRDb250ZXh0EioKBGpzb24YAiABKAsyHC5nb29n",
            "bGUucHJvdG9idWYuU3RyaW5nVmFsdWUidwoVQ29tbWFuZFJlc3VsdHNQYXls",
            "b2FkEjAKB2NvbnRleHQYASABKAsyHy5EcmFiZXJpYS5FQS5ScGMuQ29tbWFu",
            "ZENvbnRleHQSLAoGcmVzdWx0GAIgASgLMhwuZ29vZ2xlLnByb3RvYnVmLlN0",
            "cmluZ1ZhbHVlIoUBChJEZWZlcnJhYmxlU2V0dGluZ3MSMwoJa2V5X3ZhbHVl",
            "GAEgASgLMiAuRHJhYmVyaWEuRUEuUnBjLktleVZhbHVlTWVzc2FnZRI6Cg5k",
            "ZWZlcl9zZXR0aW5ncxgCIAEoDjIiLkRyYWJlcmlhLkVBLlJwYy5EZWZlclNh",
            "dmVTZXR0aW5ncyJsCgxGZXRjaFJlcXVlc3QSKQoDdXJsGAEgASgLMhwuZ29v",
            "Z2xlLnByb3RvYnVmLlN0cmluZ1ZhbHVlEjEKC3BsdWdpbl9uYW1lGAIgASgL",
            "MhwuZ29vZ2xlLnByb3RvYnVmLlN0cmluZ1ZhbHVlImsKDUZldGNoUmVzcG9u",
            "c2USKgoEanNvbhgBIAEoCzIcLmdvb2dsZS5wcm90b2J1Zi5TdHJpbmdWYWx1",
            "ZRIuCghmZXRjaF9pZBgCIAEoCzIcLmdvb2dsZS5wcm90b2J1Zi5TdHJpbmdW",
            "YWx1ZSIdCgtMaXN0TWVzc2FnZRIOCgZ2YWx1ZXMYASADKAkiRwoTTGlzdEtl",
            "eVZhbHVlTWVzc2FnZRIwCgZ2YWx1ZXMYASADKAsyIC5EcmFiZXJpYS5FQS5S",
            "cGMuS2V5VmFsdWVNZXNzYWdlItkDChVSZWJvb3RQb3N0cG9uZUNvbW1hbmQS",
            "MAoKY29tbWFuZF9pZBgBIAEoCzIcLmdvb2dsZS5wcm90b2J1Zi5TdHJpbmdW",
            "YWx1ZRItCgdwcm9kdWN0GAIgASgLMhwuZ29vZ2xlLnByb3RvYnVmLlN0cmlu",
            "Z1ZhbHVlEh0KFWFsbG93X3Bvc3Rwb25lX3JlYm9vdBgDIAEoCBIRCglyZW1p",
            "bmRfbWUYBCABKAgSGwoTcmVtaW5kX21lX2ludGVydmFscxgFIAMoBRItCgdt",
            "ZXNzYWdlGAYgASgLMhwuZ29vZ2xlLnByb3RvYnVmLlN0cmluZ1ZhbHVlEhoK",
            "EnRpbWVfdW50aWxfcmVzdGFydBgHIAEoBRIYChBub3RpZnlfYWxsX3VzZXJz",
            "GAggASgIEjUKD2luaXRpYXRpbmdfdXVpZBgJIAEoCzIcLmdvb2dsZS5wcm90",
            "b2J1Zi5TdHJpbmdWYWx1ZRI8ChZpbml0aWF0aW5nX3NjaGVkdWxlX2lkGAog",
            "ASgLMhwuZ29vZ2xlLnByb3RvYnVmLlN0cmluZ1ZhbHVlEjYKDnJlYm9vdF9y",
            "ZWFzb25zGAsgASgOMh4uRHJhYmVyaWEuRUEuUnBjLlJlYm9vdFJlYXNvbnMi",
            "TgoUUmVib290UmVhc29uc01lc3NhZ2USNgoOcmVib290X3JlYXNvbnMYASAB",
            "KA4yHi5EcmFiZXJpYS5FQS5ScGMuUmVib290UmVhc29ucyLLBAoTU2NhblBy",
            "b2dyZXNzUGF5bG9hZBI5ChNpbml0aWF0aW5nX3VzZXJfc2lkGAEgASgLMhwu",
            "Z29vZ2xlLnByb3RvYnVmLlN0cmluZ1ZhbHVlEjsKEmluaXRpYXRpbmdfY29t",
            "bWFuZBgCIAEoCzIfLkRyYWJlcmlhLkVBLlJwYy5Db21tYW5kQ29udGV4dBI2",
            "Cgxwcm9kdWN0X2NvZGUYAyABKA4yIC5EcmFiZXJpYS5FQS5ScGMuUHJvZHVj",
            "dENvZGVFbnVtEjAKC3NjYW5fc3RhdHVzGAQgASgOMhsuRHJhYmVyaWEuRUEu",
            "UnBjLlNjYW5TdGF0dXMSMAoKc3RhcnRfdGltZRgFIAEoCzIcLmdvb2dsZS5w",
            "cm90b2J1Zi5TdHJpbmdWYWx1ZRIvCglzdG9wX3RpbWUYBiABKAsyHC5nb29n",
            "bGUucHJvdG9idWYuU3RyaW5nVmFsdWUSHAoUbnVtYmVyX3RocmVhdHNfZm91",
            "bmQYByABKAUSFwoPcmVib290X3JlcXVpcmVkGAggASgIEhUKDWl0ZW1zX3Nj",
            "YW5uZWQYCSABKA0SDwoHZWxhcHNlZBgKIAEoBRIyCgpzY2FuX3BoYXNlGAsg",
            "ASgOMh4uRHJhYmVyaWEuRUEuUnBjLlNjYW5QaGFzZUVudW0SOQoTY3VycmVu",
            "dF9zY2FuX29iamVjdBgMIAEoCzIcLmdvb2dsZS5wcm90b2J1Zi5TdHJpbmdW",
            "YWx1ZRIhChl1cGRhdGVfZm9yX25ld19zdWJzY3JpYmVyGA0gASgIIuUBCg1T",
            "ZXR0aW5nc1Byb3h5Eg8KB2VuYWJsZWQYASABKAgSLAoGc2VydmVyGAIgASgL",
            "MhwuZ29vZ2xlLnByb3RvYnVmLlN0cmluZ1ZhbHVlEgwKBHBvcnQYAyABKAUS",
            "LwoJdXNlcl9uYW1lGAQgASgLMhwuZ29vZ2xlLnByb3RvYnVmLlN0cmluZ1Zh",
            "bHVlEi4KCHBhc3N3b3JkGAUgASgLMhwuZ29vZ2xlLnByb3RvYnVmLlN0cmlu",
            "Z1ZhbHVlEg0KBWNsZWFyGAYgASgIEhcKD2J5cGFzc19vbl9sb2NhbBgHIAEo",
            "CCJKCgpNYXBNZXNzYWdlEgsKA2tleRgBIAEoCRIvCgV0dXBsZRgCIAEoCzIg",
            "LkRyYWJlcmlhLkVBLlJwYy5LZXlWYWx1ZU1lc3NhZ2UiOAoLTWFwc01lc3Nh",
            "Z2USKQoEbGlzdBgBIAMoCzIbLkRyYWJlcmlhLkVBLlJwYy5NYXBNZXNzYWdl",
            "IqYBCgxOZWJ1bGFSZXN1bHQSOAoPY29tbWFuZF9jb250ZXh0GAEgASgLMh8u",
            "RHJhYmVyaWEuRUEuUnBjLkNvbW1hbmRDb250ZXh0EjAKC3Jlc3VsdF90eXBl",
            "GAIgASgOMhsuRHJhYmVyaWEuRUEuUnBjLlJlc3VsdFR5cGUSKgoEZGF0YRgD",
            "IAEoCzIcLmdvb2dsZS5wcm90b2J1Zi5TdHJpbmdWYWx1ZSKAAQoSTmVidWxh",
            "RXZlbnRQYXlsb2FkEjAKCmV2ZW50X25hbWUYASABKAsyHC5nb29nbGUucHJv",
            "dG9idWYuU3RyaW5nVmFsdWUSOAoPY29tbWFuZF9jb250ZXh0GAIgASgLMh8u",
            "RHJhYmVyaWEuRUEuUnBjLkNvbW1hbmRDb250ZXh0Im4KDU5lYnVsYVBheWxv",
            "YWQSKQoDdXJsGAEgASgLMhwuZ29vZ2xlLnByb3RvYnVmLlN0cmluZ1ZhbHVl",
            "EjIKDGpzb25fcmVzdWx0cxgCIAEoCzIcLmdvb2dsZS5wcm90b2J1Zi5TdHJp",
            "bmdWYWx1ZSJpCg9LZXlWYWx1ZU1lc3NhZ2USKQoDa2V5GAEgASgLMhwuZ29v",
            "Z2xlLnByb3RvYnVmLlN0cmluZ1ZhbHVlEisKBXZhbHVlGAIgASgLMhwuZ29v",
            "Z2xlLnByb3RvYnVmLlN0cmluZ1ZhbHVlIn0KDVRyYXlJUENFdmVudHMSNAoL",
            "c3RhdHVzX2NvZGUYASABKA4yHy5EcmFiZXJpYS5FQS5ScGMuVHJheVN0YXR1",
            "c0VudW0SNgoMcHJvZHVjdF9jb2RlGAIgASgOMiAuRHJhYmVyaWEuRUEuUnBj",
            "LlByb2R1Y3RDb2RlRW51bSJIChFUcmF5SVBDU2NhbkV2ZW50cxIzCgxwbHVn",
            "aW5fc3RhdGUYASABKA4yHS5EcmFiZXJpYS5FQS5ScGMuUGx1Z2luU3RhdGVz",
            "KkoKEURlZmVyU2F2ZVNldHRpbmdzEgsKB05vRGVmZXIQABIPCgtEZWZlckFs",
            "d2F5cxABEhcKE0RlZmVyT25seUlmTm90U2F2ZWQQAipmCgpFcnJvckNvZGVz",
            "EhEKCU5vU3VjY2VzcxAAGgIIARIWCglFcnJvckNvZGUQ////////////ARIV",
            "CghCdXN5Q29kZRD+//////////8BEhYKCVJldHJ5Q29kZRD9//////////8B",
            "KpEBCgxQbHVnaW5TdGF0ZXMSEAoMSW5pdGlhbGl6aW5nEAASCAoESWRsZRAB",
            "EgwKCFNjYW5uaW5nEAISDAoIVXBkYXRpbmcQAxINCglSZXN0b3JpbmcQBBIM",
            "CghSZW1vdmluZxAFEgwKCFN0b3BwaW5nEAYSCwoHTGlzdGluZxAHEhEKBE5v",
            "bmUQ////////////ASpMCg9Qcm9kdWN0Q29kZUVudW0SCwoHRGVmYXVsdBAA",
            "EhQKEEluY2lkZW50UmVzcG9uc2UQARIWChJFbmRwb2ludFByb3RlY3Rpb24Q",
            "AipRChBQcm90ZWN0aW9uUmVzdWx0Eg0KCVByb3RlY3RlZBAAEg8KC1VucHJv",
            "dGVjdGVkEAESHQoZUmVxdWlyZXNQcm9jZXNzUHJvdGVjdGlvbhACKrkDCgpS",
            "ZXN1bHRUeXBlEgsKB1Vua25vd24QABIUChBBc3NldEluZm9ybWF0aW9uEAES",
            "FAoQQWdlbnRJbmZvcm1hdGlvbhACEhQKEFRocmVhdFNjYW5SZXN1bHQQAxIV",
            "ChFRdWFyYW50aW5lUmVzdG9yZRAEEhQKEFF1YXJhbnRpbmVEZWxldGUQBRIS",
            "Cg5RdWFyYW50aW5lTGlzdBAGEhIKDkJvb21lcmFuZ0V2ZW50EAcSEgoOUnRw",
            "U3RyZWFtRXZlbnQQCBILCgdCZnBMaXN0EAkSEAoMQmZwSXBCbG9ja2VkEAoS",
            "EgoOQmZwSXBVbmJsb2NrZWQQCxIQCgxCZnBSdWxlQWRkZWQQDBISCg5CZnBS",
            "dWxlRGVsZXRlZBANEhAKDEJmcElwQXR0ZW1wdBAOEhYKEkRldmljZUNvbnRy",
            "b2xFdmVudBAPEhEKDUFwcEJsb2NrRXZlbnQQEBIRCg1Pc1F1ZXJ5UmVzdWx0",
            "EBESGQoVRmlyZXdhbGxBY3Rpdml0eUV2ZW50EBISEgoORXZlbnRMb2dVcGxv",
            "YWQQExIbChZFZHJSZW1lZGlhdGlvbk5vdEZvdW5kEPQDKosBCg1SZWJvb3RS",
            "ZWFzb25zEgwKCE5vUmVib290EAASBwoDRE9SEAESEwoPU29mdHdhcmVJbnN0",
            "YWxsEAISEgoOU29mdHdhcmVVcGRhdGUQBBIXChNBc3NldFNvZnR3YXJlVXBk",
            "YXRlEBASDgoKQXNzZXRQYXRjaBAgEhEKDVVua25vd25SZWFzb24QDyp5CgpT",
            "Y2FuU3RhdHVzEhUKEVVua25vd25TY2FuU3RhdHVzEAASCwoHUGVuZGluZxAB",
            "Eg4KCkluUHJvZ3Jlc3MQAhIJCgVDbGVhbhADEhIKDlRocmVhdERldGVjdGVk",
            "EAQSCQoFRXJyb3IQBRINCglDYW5jZWxsZWQQBirRAQoNU2NhblBoYXNlRW51",
            "bRIYChRVbmtub3duU2NhblBoYXNlRW51bRAAEhMKD0NoZWNrRm9yVXBkYXRl",
            "cxABEg4KClByZVNjYW5PcHMQAhIMCghSb290S2l0cxADEg4KClNjYW5NZW1v",
            "cnkQBBIUChBTY2FuU3RhcnR1cEZpbGVzEAUSEAoMU2NhblJlZ2lzdHJ5EAYS",
            "EgoOU2NhbkZpbGVTeXN0ZW0QBxINCglIZXVyaXN0aWMQCBIKCgZDdXN0b20Q",
            "CRIMCghDb21wbGV0ZRAKKmIKGFNlcnZpY2VDb250cm9sU3RhdHVzRW51bRIQ",
            "CgxOb3RBdmFpbGFibGUQABILCgdTdG9wcGVkEAESCwoHUnVubmluZxACEhoK",
            "FlN0b3BwaW5nU2VydmljZUNvbnRyb2wQAypKCg5UcmF5U3RhdHVzRW51bRIO",
            "CgpEZWZhdWx0TXNnEAASFAoQU2Nhbk5ldmVyQmVlblJ1bhABEhIKDlNjYW5J",
            "blByb2dyZXNzEAJCEqoCD0RyYWJlcmlhLkVBLlJwY2IGcHJvdG8z"));
      // FromGeneratedCode parses the bytes and resolves imports against the two dependency
      // descriptors, which are already initialized because reading their Descriptor properties
      // runs their own static constructors first. The library binds the 11 enum types and 23
      // message infos to the descriptor's entries by position, so their order must follow the
      // declaration order in the schema. The null after the enum array means no file-level
      // extensions. Each message entry supplies the type's Parser and its property names in field
      // order; for example, CommandContext lists 16 names. The four trailing nulls on each entry
      // mean no oneofs, nested enums, extensions or nested messages.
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
