/*
 * Holds the CymeVex connection settings copied from ICymeVexSettings at construction and checks
 * whether they are complete. RedirectUri resolves an empty or relative stored value against the
 * current request. IsValid checks the required fields, then that some ICymeVexMedia media type is
 * loaded and that the root folder id points to a ContentFolder. IsValidForServerApi checks only
 * the server credentials.
 */
using System;
using System.Linq;
using System.Reflection;
using EPiServer;
using EPiServer.Core;
using EPiServer.Framework.Blobs;
using EPiServer.Shell.Configuration;
using CymeVex.PlugIns.Episerver.Interfaces;

namespace CymeVex.PlugIns.Episerver.Models
{
    public class ApplicationDetails
    {
        private readonly IContentLoader _loader;
        private string _redirectUrl = string.Empty;
        public ApplicationDetails(ICymeVexSettings settings, IContentLoader loader)
        {
            _loader = loader;
            ClientId = settings.ClientId;
            ClientSecret = settings.ClientSecret;
            ServerClientId = settings.ServerClientId;
            ServerClientSecret = settings.ServerClientSecret;
            UseOauth = settings.UseOauth;
            // This assignment goes through the setter, so the raw setting is stored and only
            // expanded when read.
            RedirectUri = settings.RedirectUri;
            TenantUrl = settings.CymeVexTenantUrl;
            Presets = settings.PresetUrl;
            // FolderId is null when no root folder is configured, which makes IsValid return
            // false.
            FolderId = settings.RootFolderId?.ID;
        }

        public string TenantUrl { get; set; }
        public string ClientId { get; set; }
        public string ClientSecret { get; set; }
        public string ServerClientId { get; set; }
        public string ServerClientSecret { get; set; }

        /// <summary>
        /// Needs an active HttpContext whenever the stored value is empty or relative. Empty maps
        /// the request path, lowercased, with "login" swapped for "callback": for example,
        /// "/CymeVex/Login" becomes "/cymevex/callback".
        /// </summary>
        public string RedirectUri
        {
            get
            {
                if (string.IsNullOrEmpty(_redirectUrl))
                {
                    // default to a url based on the current request
                    var uri = System.Web.HttpContext.Current.Request.Url;
                    return uri.Scheme + "://"
                        + uri.Authority
                        + uri.AbsolutePath.ToLowerInvariant().Replace("login", "callback");
                }

                if (!_redirectUrl.StartsWith("http"))
                {
                    var uri = System.Web.HttpContext.Current.Request.Url;
                    return uri.Scheme + "://"
                        + uri.Authority + _redirectUrl;
                }

                return _redirectUrl;
            }
            set { _redirectUrl = value; }
        }
        public string Presets { get; set; }
        public int? FolderId { get; set; }
        public bool UseOauth { get; set; }

        /// <summary>
        /// Returns false when any required setting is blank. It throws when no concrete
        /// ICymeVexMedia type is loaded, or when the root folder is not a ContentFolder.
        /// </summary>
        public bool IsValid()
        {
            if (string.IsNullOrWhiteSpace(TenantUrl)
                || string.IsNullOrWhiteSpace(ClientId)
                || string.IsNullOrWhiteSpace(ClientSecret)
                || string.IsNullOrWhiteSpace(Presets)
                || (!FolderId.HasValue)
                || string.IsNullOrWhiteSpace(RedirectUri))
            {
                return false;
            }

            var type = typeof(ICymeVexMedia);

            // Assemblies whose types cannot be loaded count as having none rather than failing the
            // check. Interfaces and types whose name ends in "Proxy" do not count as concrete
            // media types.
            var isPresent = AppDomain.CurrentDomain.GetAssemblies()
                .SelectMany(s => { try { return s.GetTypes(); } catch { return Array.Empty<Type>(); } })
                .FirstOrDefault(x => type.IsAssignableFrom(x) && !x.IsInterface && !x.Name.EndsWith("Proxy")) != null;

            if (!isPresent)
            {
                throw new MissingConfigurationException(
                    $"CymeVex config: A content media type which implements the interface {typeof(ICymeVexMedia).FullName} could not be found.");
            }

            // TryGet fails both when the id does not exist and when the content is not a
            // ContentFolder, and both cases throw the same error.
            var valid = _loader.TryGet(new ContentReference(FolderId.Value), out ContentFolder contentFolder);
            if (!valid)
            {
                throw new MissingConfigurationException(
                    $"CymeVex config: RootFolderId {FolderId} is not of type {typeof(ContentFolder).FullName}");
            }

            return true;
        }

        public bool IsValidForServerApi()
        {
            if (string.IsNullOrWhiteSpace(ServerClientId) || string.IsNullOrWhiteSpace(ServerClientSecret))
            {
                return false;
            }

            return true;
        }
    }
}
