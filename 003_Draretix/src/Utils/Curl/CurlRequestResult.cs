namespace Draretix.Utils.Curl;

/// <summary>
/// A curl command line reproducing a request, for bash and for cmd.exe, each direct and through the proxy.
/// </summary>
public class CurlRequestResult
{
    public CurlRequestResult(string flatBashArgs, string flatBashArgsWithProxy, string flatCmdArgs,
        string flatCmdArgsWithProxy, string? fileName)
    {
        FlatBashArgs = flatBashArgs;
        FlatBashArgsWithProxy = flatBashArgsWithProxy;
        FlatCmdArgs = flatCmdArgs;
        FlatCmdArgsWithProxy = flatCmdArgsWithProxy;
        FileName = fileName;
    }

    public string FlatBashArgs { get; }

    public string FlatBashArgsWithProxy { get; }

    public string FlatCmdArgs { get; }

    public string FlatCmdArgsWithProxy { get; }

    /// <summary>The file holding the request body (referenced with --data-binary @file); null when there is no body.</summary>
    public string? FileName { get; }
}
