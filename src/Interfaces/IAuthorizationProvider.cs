/*
 * OAuth operations: build the authorize URL, exchange a code (or no code) for tokens, and refresh
 * a token.
 */
namespace CymeVex.PlugIns.Episerver.Interfaces;

public interface IAuthorizationProvider
{
    string AuthorizeAgainstOauth();
    CymeVexResponse FetchAccessToken(string code);
    CymeVexResponse FetchAccessToken();
    CymeVexResponse RefreshToken(string token);
}
