/*
 * Without a service on the fixed pipe, SendAsync returns an unavailable failure response rather
 * than throwing; the shared collection keeps other pipe tests from running alongside.
 */
using SuperWatchDog.Shared.Ipc;

namespace SuperWatchDog.Tests.Ipc;

[Collection(EnvironmentCollection.Name)]
public sealed class NamedPipeIpcClientTests
{
    [Fact]
    public async Task WithoutAServiceTheReplyIsAFailureNotAnException()
    {
        var response = await new NamedPipeIpcClient().SendAsync(new IpcRequest { Command = "QueryStatus" });

        Assert.False(response.Success);
        Assert.Equal("SWD_SERVICE_UNAVAILABLE", response.Code);
        Assert.Equal("Error.Service.Unavailable", response.MessageKey);
    }
}
