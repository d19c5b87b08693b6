/*
 * Wraps a tenant's HTTP API so a device can be linked with a six-character code, its link status
 * read, and its subscription text fetched. Each call builds a request through Request, sends it
 * through SendAsync, and parses the JSON object through ReadJson and the small field helpers.
 * SendAsync also caps the response size and the time allowed. Failures the user should see are
 * thrown as UserError, with Russian messages chosen from the HTTP status and the server's error
 * field.
 */
using System.Text.Json;

namespace Taltedex;

sealed record BindReceipt(Guid? Device, Uri Subscription);
sealed record Account(
    bool Linked, Guid? Device, Uri? Subscription,
    bool SubscriptionProvided, double? Remaining, string? Expires);

sealed class UserError(string message) : Exception(message);

sealed class AccountApi : IDisposable {
    /// <summary>
    /// Response bodies are capped at 524288 bytes, checked both against Content-Length and while
    /// streaming.
    /// </summary>
    const int MaxBody = 512 * 1024;
    readonly HttpClient client;

    public AccountApi(HttpMessageHandler? handler = null) {
        // The default handler turns off redirects and cookies and decompresses gzip and deflate; a
        // handler passed in replaces all of these settings.
        handler ??= new HttpClientHandler {
            AllowAutoRedirect=false, UseCookies=false,
            AutomaticDecompression=System.Net.DecompressionMethods.GZip |
                System.Net.DecompressionMethods.Deflate,
        };
        client=new HttpClient(handler) { Timeout=TimeSpan.FromSeconds(15) };
    }

    /// <summary>
    /// Uppercases the input, maps Cyrillic letters that look like Latin ones to those Latin
    /// letters, drops anything outside A-Z and 0-9, and stops at six characters. For example,
    /// "ав-12 3к9" becomes "AB123K". Shorter input gives a shorter result, which BindAsync rejects.
    /// </summary>
    internal static string NormalizeCode(string input) {
        const string visual="АВЕКМНОРСТУХ", latin="ABEKMHOPCTYX";
        var result=new System.Text.StringBuilder(6);
        foreach (var c in input.ToUpperInvariant()) {
            var i=visual.IndexOf(c);
            var normalized=i<0 ? c : latin[i];
            if (char.IsAsciiLetterUpper(normalized) || char.IsAsciiDigit(normalized)) result.Append(normalized);
            if (result.Length==6) break;
        }
        return result.ToString();
    }

    internal async Task<BindReceipt> BindAsync(
        Tenant tenant, string hwid, string code, CancellationToken token) {
        // Rejects a code of the wrong length before any network call, so the code must already be
        // normalized.
        if (code.Length!=6) throw new UserError("Введите шесть букв и цифр.");
        using var request=Request(HttpMethod.Post,
            new Uri(tenant.ApiBase+"/api/apk/link-code"), tenant, hwid);
        request.Content=System.Net.Http.Json.JsonContent.Create(new { code, hwid });
        var (status,body)=await SendAsync(request,token);
        // Rate limiting is checked before ReadJson, which would otherwise turn a non-object body
        // into the generic unexpected-response error.
        if (status==(System.Net.HttpStatusCode)429)
            throw new UserError("Слишком много попыток. Попробуйте позже.");
        using var document=ReadJson(body);
        var data=document.RootElement;
        // Success needs status 200, "ok" exactly true, and a positive integer owner_user_id. The
        // owner id is only checked here and is not returned. On any failure, the status together
        // with the "error" string picks the message.
        if (status!=System.Net.HttpStatusCode.OK || !IsTrue(data,"ok") ||
            !data.TryGetProperty("owner_user_id",out var owner) ||
            owner.ValueKind!=JsonValueKind.Number || !owner.TryGetInt64(out var ownerId) || ownerId<=0) {
            var error=Field(data,"error");
            throw new UserError(status==System.Net.HttpStatusCode.BadRequest && error=="bad_code"
                ? "Проверьте код из шести букв и цифр."
                : status==System.Net.HttpStatusCode.NotFound && error=="code_not_found"
                ? "Код не подошёл или истёк. Проверьте проект и получите новый код."
                : "Сервер не подтвердил вход. Обновите статус перед повторной попыткой.");
        }
        // DeviceId is null unless "uuid" is a non-empty hyphenated GUID.
        return new BindReceipt(DeviceId(data),tenant.ValidateSubscription(Field(data,"sub_url")));
    }

    internal async Task<Account> StatusAsync(Tenant tenant, string hwid, CancellationToken token) {
        using var request=Request(HttpMethod.Get,
            new Uri(tenant.ApiBase+"/api/apk/link?device="+hwid), tenant, hwid);
        var (status,body)=await SendAsync(request,token);
        if (status!=System.Net.HttpStatusCode.OK) throw new UserError("Сервер проекта не вернул статус устройства.");
        using var document=ReadJson(body);
        var data=document.RootElement;
        // "linked" must be a JSON boolean. A missing key or any other kind is an error, not
        // treated as false.
        if (!data.TryGetProperty("linked",out var linked) || linked.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
            throw new UserError("Сервер проекта вернул неизвестный статус устройства.");
        if (!linked.GetBoolean()) return new Account(false,null,null,false,null,null);
        // Only a finite number is kept, and negatives are clamped to 0, so -1.5 gives 0. A string
        // or missing value gives null.
        double? remaining=data.TryGetProperty("remaining_gb",out var gb) && gb.ValueKind==JsonValueKind.Number
            && gb.TryGetDouble(out var left) && !double.IsNaN(left) && !double.IsInfinity(left) ? Math.Max(0,left) : null;
        // SubscriptionProvided is true whenever "sub_url" exists and is not null, even when it is
        // not a string and Field therefore yields null.
        return new Account(true,DeviceId(data),tenant.ValidateSubscription(Field(data,"sub_url")),
            data.TryGetProperty("sub_url",out var subscription) && subscription.ValueKind!=
                JsonValueKind.Null,remaining,Field(data,"expires_at"));
    }

    internal async Task<string> SubscriptionAsync(
        Tenant tenant, string hwid, Uri uri, CancellationToken token) {
        using var request=Request(HttpMethod.Get,uri,tenant,hwid);
        request.Headers.Accept.ParseAdd("text/plain");
        var (status,body)=await SendAsync(request,token);
        if (status!=System.Net.HttpStatusCode.OK)
            throw new UserError("Сервер проекта не выдал подписку. Проверьте её в кабинете.");
        return body;
    }

    static HttpRequestMessage Request(HttpMethod method, Uri uri, Tenant tenant, string hwid) {
        var request=new HttpRequestMessage(method,uri);
        request.Headers.UserAgent.ParseAdd("Taltedex-Windows/"+typeof(AccountApi).Assembly
            .GetName().Version!.ToString(3));
        request.Headers.Add("X-HWID",hwid);
        request.Headers.Add("X-Tenant",tenant.Id);
        request.Headers.Add("X-Device-OS","Windows");
        request.Headers.Add("X-Device-Model","PC");
        request.Headers.Add("X-Ver-OS",Environment.OSVersion.Version.ToString());
        return request;
    }

    async Task<(System.Net.HttpStatusCode Status,string Body)> SendAsync(
        HttpRequestMessage request, CancellationToken token) {
        // The linked source cancels on the caller's token or after 15 seconds, whichever comes
        // first.
        using var deadline=CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(TimeSpan.FromSeconds(15));
        // Reading headers only lets the body be streamed and size-checked instead of buffered
        // whole.
        using var response=await client.SendAsync(request,
            HttpCompletionOption.ResponseHeadersRead,deadline.Token);
        // A missing Content-Length counts as 0 here, leaving the streaming loop to enforce the
        // cap.
        if ((response.Content.Headers.ContentLength ?? 0)>MaxBody)
            throw new UserError("Ответ сервера слишком большой.");
        using var stream=await response.Content.ReadAsStreamAsync(deadline.Token);
        using var result=new MemoryStream();
        var buffer=new byte[8192]; int read;
        while ((read=await stream.ReadAsync(buffer,deadline.Token))>0) {
            if (result.Length+read>MaxBody) throw new UserError("Ответ сервера слишком большой.");
            result.Write(buffer,0,read);
        }
        // The body is always decoded as UTF-8 with a leading BOM trimmed. GetBuffer avoids a copy,
        // and Length bounds the valid bytes.
        return (response.StatusCode,System.Text.Encoding.UTF8.GetString(result.GetBuffer(),0,(int)result.Length).TrimStart('\uFEFF'));
    }

    /// <summary>
    /// Invalid JSON makes Parse throw its own exception. A non-object root is disposed here, and
    /// otherwise the caller must dispose the document.
    /// </summary>
    static JsonDocument ReadJson(string body) {
        var document=JsonDocument.Parse(body);
        if (document.RootElement.ValueKind==JsonValueKind.Object) return document;
        document.Dispose();
        throw new UserError("Сервер проекта вернул неожиданный ответ.");
    }
    static string? Field(JsonElement data, string name) =>
        data.TryGetProperty(name,out var value) && value.ValueKind==JsonValueKind.String ? value.GetString() : null;
    static bool IsTrue(JsonElement data,string name)=>data.TryGetProperty(name,out var value) && value.ValueKind==JsonValueKind.True;
    static Guid? DeviceId(JsonElement data)=>Guid.TryParseExact(Field(data,"uuid"),"D",out var id) && id!=Guid.Empty ? id : null;
    /// <summary>
    /// Disposing the client also disposes its handler, including one passed in.
    /// </summary>
    public void Dispose()=>client.Dispose();
}
