// A plain stand-in for the Team Foundation Server client and its server, not the real client: it
// declares only what src/ calls and serves a collection kept in memory, read from an XML file.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Microsoft.TeamFoundation.Server;
using Microsoft.TeamFoundation.VersionControl.Client;
using Microsoft.TeamFoundation.WorkItemTracking.Client;

namespace Microsoft.TeamFoundation.Client
{
    public class TfsTeamProjectCollection
    {
        readonly object[] services;

        internal TfsTeamProjectCollection(Uri uri)
        {
            Uri = uri;
            XElement root = XElement.Load(uri.LocalPath);
            Name = (string)root.Attribute("Name");
            services = new object[] { new CollectionServices(root), new WorkItemStore(root), new VersionControlServer(this, root) };
        }

        internal string Name { get; }
        public Uri Uri { get; }
        public Identity AuthorizedIdentity { get; } = new Identity { DisplayName = Environment.UserName };

        /// <summary>
        /// Does nothing in this stub; the real client connects to the server and authenticates the
        /// user here.
        /// </summary>
        public void Authenticate() { }

        public object GetService(Type serviceType) => services.FirstOrDefault(serviceType.IsInstanceOfType);

        public T GetService<T>() => (T)GetService(typeof(T));
    }

    public static class TfsTeamProjectCollectionFactory
    {
        internal static readonly Dictionary<Uri, TfsTeamProjectCollection> Opened = new Dictionary<Uri, TfsTeamProjectCollection>();

        public static TfsTeamProjectCollection GetTeamProjectCollection(Uri uri)
        {
            // Only file: URLs of a local XML file open here, while the real factory connects to
            // http or https server URLs.
            if (!uri.IsFile)
                throw new NotSupportedException("The stand-in serves only file: URLs, not " + uri);
            if (!Opened.TryGetValue(uri, out TfsTeamProjectCollection collection))
                Opened[uri] = collection = new TfsTeamProjectCollection(uri);
            return collection;
        }

        public static TfsTeamProjectCollection GetTeamProjectCollection(RegisteredProjectCollection projectCollection) => GetTeamProjectCollection(projectCollection.Uri);
    }

    public static class RegisteredTfsConnections
    {
        static readonly List<RegisteredProjectCollection> registered = new List<RegisteredProjectCollection>();

        public static RegisteredProjectCollection[] GetProjectCollections() => registered.ToArray();

        /// <summary>
        /// Registrations live only in this process here; the real client keeps registered
        /// collections in the user's registry.
        /// </summary>
        public static void RegisterProjectCollection(TfsTeamProjectCollection projectCollection)
        {
            if (!registered.Any(r => r.Uri == projectCollection.Uri))
                registered.Add(new RegisteredProjectCollection { Name = projectCollection.Name, Uri = projectCollection.Uri });
        }
    }

    public class RegisteredProjectCollection
    {
        public string Name { get; internal set; }
        public Uri Uri { get; internal set; }
    }

    public class TfsConfigurationServer { }
}

namespace Microsoft.TeamFoundation.Server
{
    public interface ICommonStructureService
    {
        ProjectInfo[] ListAllProjects();
    }

    public interface IGroupSecurityService
    {
        Identity ReadIdentity(SearchFactor factor, string factorValue, QueryMembership queryMembership);
        Identity[] ReadIdentities(SearchFactor factor, string[] factorValues, QueryMembership queryMembership);
    }

    public class ProjectInfo
    {
        public string Name { get; internal set; }
    }

    public class Identity
    {
        public string AccountName { get; internal set; }
        public string DisplayName { get; internal set; }
        public IdentityType Type { get; internal set; }
        public string[] Members { get; internal set; }
    }

    public enum SearchFactor { AccountName, Sid }

    public enum QueryMembership { None, Expanded }

    public enum IdentityType { WindowsUser, WindowsGroup, ApplicationGroup }

    class CollectionServices : ICommonStructureService, IGroupSecurityService
    {
        const string ValidUsers = "Project Collection Valid Users";
        readonly XElement root;
        readonly Identity[] identities;

        internal CollectionServices(XElement root)
        {
            this.root = root;
            identities = root.Elements("Identity").Select(e => new Identity
            {
                AccountName = (string)e.Attribute("Account"),
                DisplayName = (string)e.Attribute("Name"),
                Type = (IdentityType)Enum.Parse(typeof(IdentityType), (string)e.Attribute("Type"))
            }).ToArray();
        }

        public ProjectInfo[] ListAllProjects() => root.Elements("Project").Select(p => new ProjectInfo { Name = (string)p.Attribute("Name") }).ToArray();

        /// <summary>
        /// Ignores factor and membership and knows only the valid users group, giving null for
        /// other names; the real service looks up any identity.
        /// </summary>
        public Identity ReadIdentity(SearchFactor factor, string factorValue, QueryMembership queryMembership) =>
            factorValue == ValidUsers
                ? new Identity { AccountName = ValidUsers, DisplayName = ValidUsers, Type = IdentityType.ApplicationGroup, Members = identities.Select(i => i.AccountName).ToArray() }
                : null;

        public Identity[] ReadIdentities(SearchFactor factor, string[] factorValues, QueryMembership queryMembership) =>
            factorValues.Select(sid => identities.FirstOrDefault(i => i.AccountName == sid)).ToArray();
    }
}
