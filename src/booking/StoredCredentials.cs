/*
 * Keeps OAuth tokens in memory for the Google and Microsoft client libraries. SavedDataStore
 * implements Google's key-value store but holds a single StoredResponse and ignores every key;
 * values pass in and out through a JSON round trip. TokenCacheHelper hooks an MSAL token cache so
 * that each access first loads the token string as base64, and each change is saved back into that
 * string, where callers can read and persist it.
 */
using System;
using System.Threading.Tasks;
using Google.Apis.Util.Store;
using Microsoft.Identity.Client;
using Newtonsoft.Json;

namespace QuaviZo.booking
{
    /// <summary>A Google data store that holds one stored token (the element's refresh token).</summary>
    public class SavedDataStore : IDataStore
    {
        StoredResponse stored;

        public SavedDataStore(StoredResponse stored)
        {
            this.stored = stored;
        }

        public Task StoreAsync<T>(string key, T value)
        {
            stored = JsonConvert.DeserializeObject<StoredResponse>(JsonConvert.SerializeObject(value));
            return Task.FromResult(0);
        }

        public Task DeleteAsync<T>(string key)
        {
            stored = new StoredResponse();
            return Task.FromResult(0);
        }

        public Task<T> GetAsync<T>(string key)
        {
            // A missing refresh token reads as nothing stored, so the Google library gets
            // default(T).
            return Task.FromResult(stored.refresh_token == null ? default(T) : JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(stored)));
        }

        public Task ClearAsync()
        {
            return DeleteAsync<StoredResponse>("");
        }
    }

    /// <summary>Fills an MSAL token cache from a stored cache (base64) and keeps what MSAL writes back.</summary>
    public class TokenCacheHelper
    {
        public string token = "";

        public void EnableSerialization(ITokenCache tokenCache)
        {
            tokenCache.SetBeforeAccess(args =>
            {
                try { args.TokenCache.DeserializeMsalV3(Convert.FromBase64String(token)); } catch (FormatException) { }
            });
            tokenCache.SetAfterAccess(args =>
            {
                if (args.HasStateChanged) token = Convert.ToBase64String(args.TokenCache.SerializeMsalV3());
            });
        }
    }
}
