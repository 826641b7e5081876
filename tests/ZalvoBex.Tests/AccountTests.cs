/*
 * Verifies that the account client turns a refused activation or recovery into a readable message
 * and saves no session. A fake handler answers every request with a fixed status and body and
 * records the path it was sent, while an in-memory credential store shows whether anything was
 * saved.
 */
using System.Net;
using ZalvoBex.Windows;

namespace ZalvoBex.Tests;

public class AccountTests
{
    private sealed class MemoryStore : ICommercialCredentialStore
    {
        public CommercialSecureSession? Saved { get; private set; }
        /// <summary>
        /// Copies Saved into the out parameter and reports whether it was non-null, so an empty
        /// store loads nothing.
        /// </summary>
        public bool TryLoad(out CommercialSecureSession session) => (session = Saved!) is not null;
        public void Save(CommercialSecureSession session) => Saved = session;
        public void Clear() => Saved = null;
    }

    private sealed class Refusing(HttpStatusCode status, string body) : HttpMessageHandler
    {
        public string? Path { get; private set; }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Path = request.RequestUri!.AbsolutePath;
            return Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(body) });
        }
    }

    [Fact]
    public async Task RefusalShowsServerErrorAndSavesNothing()
    {
        var store = new MemoryStore();
        var handler = new Refusing(HttpStatusCode.Forbidden, """{"error": "激活码无效"}""");
        var client = new CommercialAccountClient(new HttpClient(handler), store, "http://127.0.0.1:1/");
        Assert.Equal("激活码无效", await client.ActivateAsync("CODE"));
        Assert.Equal("/api/account/activate", handler.Path);
        Assert.Null(store.Saved);

        // A body that is not JSON is expected to give a message carrying the numeric status, 502
        // here.
        var plain = new CommercialAccountClient(new HttpClient(new Refusing(HttpStatusCode.BadGateway, "oops")), store, "http://127.0.0.1:1");
        Assert.Equal("账号服务拒绝了请求（502）", await plain.RecoverAsync("R"));
        Assert.Equal("账号服务未配置", await new CommercialAccountClient(new HttpClient(handler), store, " ").ActivateAsync("CODE"));
    }
}
