/*
 * Checks the generated protobuf and gRPC types for the common lookups and module parameters. The
 * first test reads the reflection descriptors: service names, method order, streaming flags and
 * the CLR types behind each message. The second round-trips DTOs through bytes and compares them
 * by value, including a null field and map entries. The third resolves the lookups client by name
 * before and after it is registered. The three tests share no state.
 */
using App.Grpc.Protobuf.Common.v1;
using App.Grpc.Protobuf.Common.v1.DTO;
using Google.Protobuf;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace BuildingBlocks.Tests.Grpc;

public class GrpcSchemaTests
{
    [Fact]
    public void Embedded_descriptors_load_with_their_services()
    {
        // Single() throws if the file declares more or fewer than one service, so this also pins
        // the descriptor to exactly one service.
        var lookups = CommonServiceLookupsServiceReflection.Descriptor.Services.Single();
        Assert.Equal("api.common.v1.CommonServiceLookupsService", lookups.FullName);
        // Assert.Equal on sequences compares element by element, so the methods must appear in
        // this declaration order, not just be present.
        Assert.Equal(["LookupGetById", "LookupGetAllByIds", "LookupGetAll", "LookupGetPage", "LookupStreamGetAll"],
            lookups.Methods.Select(m => m.Name));
        // FindMethodByName looks the method up on the descriptor. The next three asserts check its
        // streaming flag and that its input and output types map to the expected CLR types.
        var stream = lookups.FindMethodByName("LookupStreamGetAll");
        Assert.True(stream.IsServerStreaming);
        Assert.Equal(typeof(CommonGetAllReqDto), stream.InputType.ClrType);
        Assert.Equal(typeof(CommonLookupResDtoMessage), stream.OutputType.ClrType);

        var parameters = ModuleParametersV1Reflection.Descriptor.Services.Single();
        // The count pins the module-parameters service to exactly 11 methods. Adding or removing
        // one in the schema makes this fail.
        Assert.Equal(11, parameters.Methods.Count);
        Assert.Equal(typeof(SetValueModuleParameterRequestV1), parameters.FindMethodByName("SetValues").InputType.ClrType);
        Assert.Equal(typeof(ModuleParameterPageResDtoMessageV1), parameters.FindMethodByName("GetPage").OutputType.ClrType);
        // The generated gRPC classes take their descriptor from the hand-kept holders.
        Assert.Same(lookups, CommonServiceLookupsService.Descriptor);
        Assert.Same(parameters, ModuleParametersV1.Descriptor);
    }

    [Fact]
    public void Dto_round_trips_with_null_wrappers_and_oneof()
    {
        // The request fills a scalar, both maps and a nested rule set whose rule has a null Value.
        // The byte round trip below must carry all of them.
        var req = new CommonGetPageReqDto
        {
            PageIndex = 2,
            Orders = { { "name", CommonPropOrderValue.Desc } },
            Filters = { { "id", new CommonPropFilterItemDto { ConOp = CommonCondOpValue.Ne, Value = "a" } } },
            FiltersV3 = new FilterRuleSet
            {
                Condition = "OR",
                Rules = { new FilterRulesValue { Rule = new FilterRule { Field = "code", Operator = "eq", Value = null } } }
            }
        };
        var lookup = new CommonLookupResDto { Id = "1", Text = "t", Avatar = null, Code = "c", Kv = { { "k", "v" } } };

        // Generated protobuf messages compare by value across all fields, map entries included. A
        // parsed copy equals the original only if every set field survived serialization.
        Assert.Equal(req, CommonGetPageReqDto.Parser.ParseFrom(req.ToByteArray()));
        var back = CommonLookupResDto.Parser.ParseFrom(lookup.ToByteArray());
        Assert.Equal(lookup, back);
        // Avatar was set to null and must come back as null, not as an empty string.
        Assert.Null(back.Avatar);
        // This pins the enum member's name, which lowercases to the operator text "ne".
        Assert.Equal("ne", CommonCondOpValue.Ne.ToString().ToLowerInvariant());
    }

    [Fact]
    public void Lookups_client_is_the_hosts_registration_under_its_name()
    {
        var services = new ServiceCollection();
        // With nothing registered, the extension returns null for the name rather than throwing.
        Assert.Null(services.BuildServiceProvider().GetCommonLookupsServiceClient("lookups"));

        // The address is never dialed. The client is only resolved, so no server has to be
        // listening.
        services.AddGrpcClient<CommonServiceLookupsService.CommonServiceLookupsServiceClient>("lookups", o => o.Address = new Uri("http://127.0.0.1:1"));
        Assert.NotNull(services.BuildServiceProvider().GetCommonLookupsServiceClient("lookups"));
    }
}
