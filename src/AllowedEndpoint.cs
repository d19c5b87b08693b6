namespace Taltedex;

internal sealed record AllowedEndpoint(string Project, string Authority, string Address,
    int Port, string TlsName, string Transport, string Path);
