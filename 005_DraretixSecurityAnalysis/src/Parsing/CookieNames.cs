/*
 * Guesses from a cookie's name alone whether it holds a session or credential, using substring
 * tests that ignore case.
 */
namespace Draretix.SecurityAnalysis.Parsing;

public static class CookieNames
{
    public static bool IsSessionLike(ReadOnlySpan<char> name)
    {
        // Anti-forgery names are excluded first, so "XSRF-TOKEN" is not session-like even though
        // it contains "token".
        if (Contains(name, "csrf") || Contains(name, "xsrf")) {
            return false;
        }

        if (Contains(name, "sess")
            || Contains(name, "auth")
            || Contains(name, "token")
            || Contains(name, "jwt")
            || Contains(name, "login")
            || Contains(name, "identity")
            || Contains(name, "aspnetcore.cookies")) {
            return true;
        }

        // "SID" or "USER_SID"; not "consid".
        if (!name.EndsWith("sid", StringComparison.OrdinalIgnoreCase)) {
            return false;
        }

        // The character before "sid" must not be a letter: "USER_SID" has '_' and gives true,
        // "consid" has 'n' and gives false.
        return name.Length == 3 || !char.IsLetter(name[^4]);
    }

    private static bool Contains(ReadOnlySpan<char> name, string part)
    {
        return name.Contains(part, StringComparison.OrdinalIgnoreCase);
    }
}
