/*
 * Builds the protobuf file descriptor for one API definition and exposes it through a read-only
 * static property. The static constructor decodes an embedded base64 blob into serialized
 * descriptor bytes. It then links that descriptor to the descriptors of two DTO definitions it
 * imports. Because the constructor reads those two descriptors, their holder classes are
 * initialized first.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace App.Grpc.Protobuf.Common.v1 {

  /// <summary>Holder for reflection information generated from api/common/v1/module-parameters-v1.proto</summary>
  public static partial class ModuleParametersV1Reflection {

    #region Descriptor
    /// <summary>File descriptor for api/common/v1/module-parameters-v1.proto</summary>
    public static pbr::FileDescriptor Descriptor {
      // Returns the descriptor built by the static constructor. The runtime guarantees that
      // constructor has finished before this getter can run.
      get { return descriptor; }
    }
    /// <summary>
    /// Assigned only in the static constructor and never changed afterwards, so every caller sees
    /// the same instance.
    /// </summary>
    private static pbr::FileDescriptor descriptor;

    /// <summary>
    /// Runs once per app domain, on first use of the class. If decoding or linking throws here, the
    /// type fails to initialize and later accesses also fail.
    /// </summary>
    static ModuleParametersV1Reflection() {
      // The concatenated pieces form one base64 string whose decoded bytes are the serialized
      // descriptor. Those bytes must decode without loss, or the parse below fails.
      byte[] descriptorData = global::System.Convert.FromBase64String(
          string.Concat(
            "CihhcGkvY29tbW9uL3YxL21vZHVsZS1wYXJhbWV0ZXJzLXYxLnByb3RvEg1h",
            "cGkuY29tbW9uLnYxGixhcGkvY29tbW9uL3YxL21vZHVsZS1wYXJhbWV0ZXJz",
            "LXYxLWR0by5wcm90bxofYXBpL2NvbW1vbi92MS9jb21tb24tZHRvcy5wcm90",
            "bzL5CQoSTW9kdWxlUGFyYW1ldGVyc1YxEmcKB0dldEJ5SWQSKS5hcGkuY29t",
            "bW9uLnYxLmR0by5Db21tb25BY3Rpb25CeUlkUmVxRHRvGjEuYXBpLmNvbW1v",
            "bi52MS5kdG8uTW9kdWxlUGFyYW1ldGVyUmVzRHRvTWVzc2FnZVYxEmgKDUxv",
            "b2t1cEdldEJ5SWQSKS5hcGkuY29tbW9uLnYxLmR0by5Db21tb25BY3Rpb25C",
            "eUlkUmVxRHRvGiwuYXBpLmNvbW1vbi52MS5kdG8uQ29tbW9uTG9va3VwUmVz",
            "RHRvTWVzc2FnZRJwCgtHZXRBbGxCeUlkcxIqLmFwaS5jb21tb24udjEuZHRv",
            "LkNvbW1vbkFjdGlvbkJ5SWRzUmVxRHRvGjUuYXBpLmNvbW1vbi52MS5kdG8u",
            "TW9kdWxlUGFyYW1ldGVyTGlzdFJlc0R0b01lc3NhZ2VWMRJxChFMb29rdXBH",
            "ZXRBbGxCeUlkcxIqLmFwaS5jb21tb24udjEuZHRvLkNvbW1vbkFjdGlvbkJ5",
            "SWRzUmVxRHRvGjAuYXBpLmNvbW1vbi52MS5kdG8uQ29tbW9uTG9va3VwTGlz",
            "dFJlc0R0b01lc3NhZ2USZgoGR2V0QWxsEiUuYXBpLmNvbW1vbi52MS5kdG8u",
            "Q29tbW9uR2V0QWxsUmVxRHRvGjUuYXBpLmNvbW1vbi52MS5kdG8uTW9kdWxl",
            "UGFyYW1ldGVyTGlzdFJlc0R0b01lc3NhZ2VWMRJnCgxMb29rdXBHZXRBbGwS",
            "JS5hcGkuY29tbW9uLnYxLmR0by5Db21tb25HZXRBbGxSZXFEdG8aMC5hcGku",
            "Y29tbW9uLnYxLmR0by5Db21tb25Mb29rdXBMaXN0UmVzRHRvTWVzc2FnZRJo",
            "CgdHZXRQYWdlEiYuYXBpLmNvbW1vbi52MS5kdG8uQ29tbW9uR2V0UGFnZVJl",
            "cUR0bxo1LmFwaS5jb21tb24udjEuZHRvLk1vZHVsZVBhcmFtZXRlclBhZ2VS",
            "ZXNEdG9NZXNzYWdlVjESaQoNTG9va3VwR2V0UGFnZRImLmFwaS5jb21tb24u",
            "djEuZHRvLkNvbW1vbkdldFBhZ2VSZXFEdG8aMC5hcGkuY29tbW9uLnYxLmR0",
            "by5Db21tb25Mb29rdXBQYWdlUmVzRHRvTWVzc2FnZRJzCglTZXRWYWx1ZXMS",
            "My5hcGkuY29tbW9uLnYxLmR0by5TZXRWYWx1ZU1vZHVsZVBhcmFtZXRlclJl",
            "cXVlc3RWMRoxLmFwaS5jb21tb24udjEuZHRvLk1vZHVsZVBhcmFtZXRlclJl",
            "c0R0b01lc3NhZ2VWMRKDAQoWR2V0QWxsTW9kdWxlUGFyYW1ldGVycxIyLmFw",
            "aS5jb21tb24udjEuZHRvLkdldEFsbE1vZHVsZVBhcmFtZXRlcnNSZXF1ZXN0",
            "VjEaNS5hcGkuY29tbW9uLnYxLmR0by5Nb2R1bGVQYXJhbWV0ZXJMaXN0UmVz",
            "RHRvTWVzc2FnZVYxEokBChtHZXRCeVBhcmFtSWRNb2R1bGVQYXJhbWV0ZXIS",
            "Ny5hcGkuY29tbW9uLnYxLmR0by5HZXRCeVBhcmFtSWRNb2R1bGVQYXJhbWV0",
            "ZXJSZXF1ZXN0VjEaMS5hcGkuY29tbW9uLnYxLmR0by5Nb2R1bGVQYXJhbWV0",
            "ZXJSZXNEdG9NZXNzYWdlVjFCZqoCG0FwcC5HcnBjLlByb3RvYnVmLkNvbW1v",
            "bi52McoCG0FwcFxHcnBjXFByb3RvYnVmXENvbW1vblx2MeICJ0FwcFxHcnBj",
            "XFByb3RvYnVmXENvbW1vblx2MVxHUEJNZXRhZGF0YWIGcHJvdG8z"));
      // Parses the bytes and resolves imported types against the two dependency descriptors. The
      // dependency order must match the imports inside the serialized data. Passing null for
      // enums, extensions and nested types means this definition maps no generated classes of its
      // own.
      descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
          new pbr::FileDescriptor[] { global::App.Grpc.Protobuf.Common.v1.DTO.ModuleParametersV1DtoReflection.Descriptor, global::App.Grpc.Protobuf.Common.v1.DTO.CommonDtosReflection.Descriptor, },
          new pbr::GeneratedClrTypeInfo(null, null, null));
    }
    #endregion
  }
}

#endregion Designer generated code
