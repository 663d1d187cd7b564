#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace App.Grpc.Protobuf.Common.v1 {

  /// <summary>Holder for reflection information generated from api/common/v1/common-service-lookups-service.proto</summary>
  public static class CommonServiceLookupsServiceReflection {

    #region Descriptor
    /// <summary>File descriptor for api/common/v1/common-service-lookups-service.proto</summary>
    public static pbr::FileDescriptor Descriptor {
      // Returns the cached instance, so repeated reads never rebuild the descriptor.
      get { return descriptor; }
    }
    /// <summary>
    /// Assigned only by the static constructor, so every caller shares one instance.
    /// </summary>
    private static pbr::FileDescriptor descriptor;

    /// <summary>
    /// The runtime runs this once, thread-safely, before any static member is first accessed.
    /// </summary>
    static CommonServiceLookupsServiceReflection() {
      // A malformed string would throw here, and the error would surface as a
      // TypeInitializationException.
      byte[] descriptorData = global::System.Convert.FromBase64String(
          string.Concat(
            "CjJhcGkvY29tbW9uL3YxL2NvbW1vbi1zZXJ2aWNlLWxvb2t1cHMtc2Vydmlj",
            "ZS5wcm90bxINYXBpLmNvbW1vbi52MRofYXBpL2NvbW1vbi92MS9jb21tb24t",
            "ZHRvcy5wcm90bzK7BAobQ29tbW9uU2VydmljZUxvb2t1cHNTZXJ2aWNlEmgK",
            "DUxvb2t1cEdldEJ5SWQSKS5hcGkuY29tbW9uLnYxLmR0by5Db21tb25BY3Rp",
            "b25CeUlkUmVxRHRvGiwuYXBpLmNvbW1vbi52MS5kdG8uQ29tbW9uTG9va3Vw",
            "UmVzRHRvTWVzc2FnZRJxChFMb29rdXBHZXRBbGxCeUlkcxIqLmFwaS5jb21t",
            "b24udjEuZHRvLkNvbW1vbkFjdGlvbkJ5SWRzUmVxRHRvGjAuYXBpLmNvbW1v",
            "bi52MS5kdG8uQ29tbW9uTG9va3VwTGlzdFJlc0R0b01lc3NhZ2USZwoMTG9v",
            "a3VwR2V0QWxsEiUuYXBpLmNvbW1vbi52MS5kdG8uQ29tbW9uR2V0QWxsUmVx",
            "RHRvGjAuYXBpLmNvbW1vbi52MS5kdG8uQ29tbW9uTG9va3VwTGlzdFJlc0R0",
            "b01lc3NhZ2USaQoNTG9va3VwR2V0UGFnZRImLmFwaS5jb21tb24udjEuZHRv",
            "LkNvbW1vbkdldFBhZ2VSZXFEdG8aMC5hcGkuY29tbW9uLnYxLmR0by5Db21t",
            "b25Mb29rdXBQYWdlUmVzRHRvTWVzc2FnZRJrChJMb29rdXBTdHJlYW1HZXRB",
            "bGwSJS5hcGkuY29tbW9uLnYxLmR0by5Db21tb25HZXRBbGxSZXFEdG8aLC5h",
            "cGkuY29tbW9uLnYxLmR0by5Db21tb25Mb29rdXBSZXNEdG9NZXNzYWdlMAFC",
            "ZqoCG0FwcC5HcnBjLlByb3RvYnVmLkNvbW1vbi52McoCG0FwcFxHcnBjXFBy",
            "b3RvYnVmXENvbW1vblx2MeICJ0FwcFxHcnBjXFByb3RvYnVmXENvbW1vblx2",
            "MVxHUEJNZXRhZGF0YWIGcHJvdG8z"));
      // Reading the DTO descriptor triggers that class's initialization first, so the references
      // it supplies resolve. The all-null type info attaches no generated CLR enums, extensions or
      // messages.
      descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
          new pbr::FileDescriptor[] { global::App.Grpc.Protobuf.Common.v1.DTO.CommonDtosReflection.Descriptor, },
          new pbr::GeneratedClrTypeInfo(null, null, null));
    }
    #endregion

  }
}

#endregion Designer generated code
