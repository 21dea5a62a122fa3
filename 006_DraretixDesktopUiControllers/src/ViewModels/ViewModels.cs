using Draretix.Desktop.Services.Rules;

namespace Draretix.Desktop.Ui.ViewModels;

/// <summary>Description of an action type, as the rule editor shows it.</summary>
public record DescriptionInfo(ActionFullDescription Description);

/// <summary>Choices of the MockedResponse editor: body types and content loading types.</summary>
public record MockedResponseProperties(List<string> BodyTypes, List<string> LoadingBodyTypes);

/// <summary>Scopes a variable can be set in.</summary>
public record SetVariableProperties(List<string> Scopes);

/// <summary>A known user agent: its name and the header value.</summary>
public record UserAgentProfile(string Name, string Value);

/// <summary>An impersonation profile: value and label.</summary>
public record ImpersonateDataProfile(string Value, string Label);

/// <summary>A DNS over HTTPS provider: value and label.</summary>
public record DnsOverHttpsConfig(string Value, string Label);

/// <summary>The one-liner that loads the proxy's bootstrap script in a shell.</summary>
public record BootstrapScriptViewModel(string Script);
