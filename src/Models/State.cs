/*
 * Keeps OAuth request state in a process-wide dictionary shared by all requests and guarded by one
 * lock. Create builds a state with a random id and code verifier, stores it under its id and
 * returns it; Get returns it again by id. Both values are 32 random bytes encoded as URL-safe
 * base64.
 */
namespace CymeVex.PlugIns.Episerver.Models
{
    using System.Collections.Generic;
    using System.Security.Cryptography;
    using System.Web;

    public class State {
        static object _lock = new object();
        static Dictionary<string, State> _states = new Dictionary<string, State>();

        public string Id { get; }
        public ApplicationDetails ApplicationDetails { get; }

        public string CodeVerifier { get; }

        State(ApplicationDetails appDetails) {
            Id = _GenerateRandomString(32);
            ApplicationDetails = appDetails;
            CodeVerifier = _GenerateRandomString(32);
        }

        public static State Create(ApplicationDetails appDetails) {
            lock (_lock) {
                State newState = new State(appDetails);

                // The id is random, so collisions are not expected; the indexer would overwrite an
                // existing entry rather than throw.
                _states[newState.Id] = newState;
                return newState;
            }
        }

        public static State Get(string state) {
            lock (_lock) {
                try {
                    return _states[state];
                } catch(KeyNotFoundException) {
                    // An unknown id yields null instead of an exception.
                    return null;
                }
            }
        }
        
        private static string _EncodeBase64URL(byte[] bytes) {
            string s = HttpServerUtility.UrlTokenEncode(bytes);

            // UrlTokenEncode appends one digit counting the removed '=' padding, and this drops
            // it. For 32 bytes, base64 is 44 characters with one '='; the token is 43 characters
            // plus "1", and the result is 43 characters.
            return s.Substring(0, s.Length - 1);
        }
        
        private static string _GenerateRandomString(int numBytes) {
            using (var rng = new RNGCryptoServiceProvider()) {
                byte[] randomNumber = new byte[numBytes];

                rng.GetBytes(randomNumber);

                return _EncodeBase64URL(randomNumber);
            }
        }
    }
}
