/*
 * Tests AccountApi against canned HTTP answers instead of a network: a fake handler passes each
 * request to a delegate that may record it and returns a fixed response. The tests cover the
 * sign-in request and its refusals, status parsing, subscription host checks and the answer size
 * cap, each time comparing the user-facing message of the thrown UserError.
 */
using System.IO;
using System.IO.Compression;
using System.Net;

namespace Taltedex.Tests;

public class AccountApiTests
{
    private static readonly Tenant One = Tenant.All[0];
    private const string Device = "5f1c7a0e-2b1d-4e8a-9c3f-1a2b3c4d5e6f";

    /// <summary>
    /// Answers synchronously from the delegate. AccountApi takes it as its message handler, so no
    /// request leaves the process.
    /// </summary>
    private sealed class Server(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token) =>
            Task.FromResult(answer(request));
    }

    /// <summary>
    /// Gives every request the same status and body, which is enough for tests that only check how
    /// an answer is read.
    /// </summary>
    private static AccountApi Api(HttpStatusCode status, string body) =>
        new(new Server(_ => new HttpResponseMessage(status) { Content = new StringContent(body) }));

    [Fact]
    public async Task SignInSendsTheNormalizedCodeAndKeepsTheSubscription()
    {
        var sent = "";
        using var api = new AccountApi(new Server(request =>
        {
            // Records the URI, the single X-HWID header and the body in one string, so one
            // assertion checks all three.
            sent = $"{request.RequestUri} {request.Headers.GetValues("X-HWID").Single()} {request.Content!.ReadAsStringAsync().Result}";
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(
                $"{{\"ok\":true,\"owner_user_id\":7,\"uuid\":\"{Device}\",\"sub_url\":\"https://subs.vpn-one.example/sub2/abc\"}}") };
        }));

        // The typed code mixes Cyrillic look-alike letters with a space and a hyphen. The expected
        // request body shows NormalizeCode turning it into the Latin KP7A4X.
        var receipt = await api.BindAsync(One, "00112233aabbccdd", AccountApi.NormalizeCode("кр 7а-4х"), default);

        Assert.Equal("https://api.vpn-one.example/api/apk/link-code 00112233aabbccdd {\"code\":\"KP7A4X\",\"hwid\":\"00112233aabbccdd\"}", sent);
        // The server answered with the subs. host, yet the receipt is expected to carry the
        // project's sub. host, so BindAsync must map the subscription address.
        Assert.Equal(new BindReceipt(Guid.Parse(Device), new Uri("https://sub.vpn-one.example/sub2/abc")), receipt);
    }

    /// <summary>
    /// The three-character code is refused even though the server would answer 200, so the check
    /// has to happen before any request. A 500 carrying bad_code still gets the generic message. A
    /// 200 with owner_user_id 0 is not accepted as a sign-in.
    /// </summary>
    [Theory]
    [InlineData("ABC", HttpStatusCode.OK, "{}", "Введите шесть букв и цифр.")]
    [InlineData("ABC123", HttpStatusCode.BadRequest, "{\"error\":\"bad_code\"}", "Проверьте код из шести букв и цифр.")]
    [InlineData("ABC123", HttpStatusCode.NotFound, "{\"error\":\"code_not_found\"}", "Код не подошёл или истёк. Проверьте проект и получите новый код.")]
    [InlineData("ABC123", (HttpStatusCode)429, "", "Слишком много попыток. Попробуйте позже.")]
    [InlineData("ABC123", HttpStatusCode.InternalServerError, "{\"error\":\"bad_code\"}", "Сервер не подтвердил вход. Обновите статус перед повторной попыткой.")]
    [InlineData("ABC123", HttpStatusCode.OK, "{\"ok\":true,\"owner_user_id\":0}", "Сервер не подтвердил вход. Обновите статус перед повторной попыткой.")]
    public async Task SignInRefusalsAreShownToTheUser(string code, HttpStatusCode status, string body, string expected)
    {
        using var api = Api(status, body);
        var error = await Assert.ThrowsAsync<UserError>(() => api.BindAsync(One, "00112233aabbccdd", code, default));
        Assert.Equal(expected, error.Message);
    }

    [Fact]
    public async Task StatusReadsTheLinkedDeviceAndItsPlan()
    {
        using var api = Api(HttpStatusCode.OK,
            $"{{\"linked\":true,\"uuid\":\"{Device}\",\"sub_url\":\"https://sub.vpn-one.example/sub2/abc\",\"remaining_gb\":12.5,\"expires_at\":\"2027-01-10\"}}");
        using var unlinked = Api(HttpStatusCode.OK, "{\"linked\":false}");

        // A linked answer maps field by field into Account. An unlinked one needs nothing but
        // linked false.
        Assert.Equal(new Account(true, Guid.Parse(Device), new Uri("https://sub.vpn-one.example/sub2/abc"), true, 12.5, "2027-01-10"),
            await api.StatusAsync(One, "00112233aabbccdd", default));
        Assert.False((await unlinked.StatusAsync(One, "00112233aabbccdd", default)).Linked);
    }

    /// <summary>
    /// A failing status code wins over a readable body. A non-boolean linked is its own error. A
    /// body that isn't a JSON object gets the generic message.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.InternalServerError, "{\"linked\":true}", "Сервер проекта не вернул статус устройства.")]
    [InlineData(HttpStatusCode.OK, "{\"linked\":\"yes\"}", "Сервер проекта вернул неизвестный статус устройства.")]
    [InlineData(HttpStatusCode.OK, "[]", "Сервер проекта вернул неожиданный ответ.")]
    public async Task StatusRefusesWhatItCannotRead(HttpStatusCode status, string body, string expected)
    {
        using var api = Api(status, body);
        var error = await Assert.ThrowsAsync<UserError>(() => api.StatusAsync(One, "00112233aabbccdd", default));
        Assert.Equal(expected, error.Message);
    }

    [Fact]
    public async Task SubscriptionIsFetchedOnlyFromTheProjectsHost()
    {
        // The body starts with a byte order mark, which SubscriptionAsync is expected to strip
        // while returning the rest unchanged.
        using var api = Api(HttpStatusCode.OK, "\uFEFFdmxlc3M6Ly8=");
        using var refused = Api(HttpStatusCode.Forbidden, "");
        // The alias host is mapped to the project's subscription host, and the path, including _
        // and -, is kept as given.
        var uri = One.ValidateSubscription("https://subs.vpn-one.example/sub3/a_b-9")!;

        Assert.Equal("https://sub.vpn-one.example/sub3/a_b-9", uri.AbsoluteUri);
        Assert.Equal("dmxlc3M6Ly8=", await api.SubscriptionAsync(One, "00112233aabbccdd", uri, default));
        Assert.Equal("Сервер проекта не выдал подписку. Проверьте её в кабинете.",
            (await Assert.ThrowsAsync<UserError>(() => refused.SubscriptionAsync(One, "00112233aabbccdd", uri, default))).Message);
    }

    /// <summary>
    /// Each URL breaks exactly one rule: plain http, an explicit port, user info, a query, another
    /// project's host, or a sub4 path.
    /// </summary>
    [Theory]
    [InlineData("http://sub.vpn-one.example/sub2/abc")]
    [InlineData("https://sub.vpn-one.example:8443/sub2/abc")]
    [InlineData("https://user@sub.vpn-one.example/sub2/abc")]
    [InlineData("https://sub.vpn-one.example/sub2/abc?x=1")]
    [InlineData("https://sub.vpn-two.example/sub2/abc")]
    [InlineData("https://sub.vpn-one.example/sub4/abc")]
    public void ForeignSubscriptionsAreRefused(string url) => Assert.Null(One.ValidateSubscription(url));

    [Fact]
    public async Task OversizedAnswersAreRefused()
    {
        // One character over 512 KiB, sent once with a declared length and once as a stream.
        var oversized = new string('a', 512 * 1024 + 1);
        var packed = new MemoryStream();
        // leaveOpen keeps the MemoryStream usable after the compressor is disposed and flushed,
        // and Position returns to 0 so decompression reads from the start.
        using (var zip = new GZipStream(packed, CompressionMode.Compress, true))
            zip.Write(new byte[oversized.Length], 0, oversized.Length);
        packed.Position = 0;
        using var declared = Api(HttpStatusCode.OK, oversized);
        // A decompressing stream can't seek, so this content has no known length and the cap has
        // to be applied while reading.
        using var streamed = new AccountApi(new Server(_ => new HttpResponseMessage(HttpStatusCode.OK)
            { Content = new StreamContent(new GZipStream(packed, CompressionMode.Decompress)) }));

        foreach (var api in new[] { declared, streamed })
            Assert.Equal("Ответ сервера слишком большой.",
                (await Assert.ThrowsAsync<UserError>(() => api.StatusAsync(One, "00112233aabbccdd", default))).Message);
    }
}
