// A plain stand-in for the Team Foundation Server version control client and its server, not the
// real client: changesets, branches, merges and workspaces of the collection file, in memory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using Microsoft.TeamFoundation.Client;
using Microsoft.TeamFoundation.VersionControl.Client;
using Microsoft.TeamFoundation.WorkItemTracking.Client;

namespace Microsoft.TeamFoundation.VersionControl.Client
{
    public class VersionControlServer
    {
        internal readonly TfsTeamProjectCollection Collection;
        internal readonly List<Changeset> Changesets;
        internal readonly List<Workspace> Workspaces;
        readonly BranchObject[] branches;

        internal VersionControlServer(TfsTeamProjectCollection collection, XElement root)
        {
            Collection = collection;
            ArtifactProvider = new VersionControlArtifactProvider(this);
            branches = root.Elements("Branch").Select(b => new BranchObject(new ItemIdentifier((string)b.Attribute("Path")) { IsDeleted = (bool?)b.Attribute("Deleted") ?? false })).ToArray();
            Changesets = root.Elements("Changeset").Select(c => new Changeset
            {
                ChangesetId = (int)c.Attribute("Id"),
                Comment = (string)c.Attribute("Comment"),
                CreationDate = (DateTime)c.Attribute("Date"),
                OwnerDisplayName = (string)c.Attribute("Owner"),
                Changes = c.Elements("Change").Select(e => new Change(e)).ToArray()
            }).OrderBy(c => c.ChangesetId).ToList();
            string folder = Path.GetDirectoryName(collection.Uri.LocalPath);
            Workspaces = root.Elements("Workspace").Select(w => new Workspace(this, w, folder)).ToList();
        }

        public VersionControlArtifactProvider ArtifactProvider { get; }

        public BranchObject[] QueryRootBranchObjects(RecursionType recursion) => branches;

        /// <summary>
        /// Ignores pathFilter and returns one empty ExtendedMerge per merged change whose source
        /// and target lie under the given items; the real ExtendedMerge carries the source and
        /// target item and changeset details.
        /// </summary>
        public ExtendedMerge[] TrackMerges(int[] sourceChangesetIds, ItemIdentifier sourceItem, ItemIdentifier[] targetItems, ItemIdentifier pathFilter) =>
            Changesets.SelectMany(c => c.Changes)
                .Where(c => c.Source != null && sourceChangesetIds.Contains(c.SourceChangeset) && Under(c.Source, sourceItem.Item)
                    && targetItems.Any(t => Under(c.Item.ServerItem, t.Item)))
                .Select(c => new ExtendedMerge()).ToArray();

        internal string Content(string path, int changesetId) =>
            Changesets.Where(c => c.ChangesetId <= changesetId).SelectMany(c => c.Changes).LastOrDefault(c => Same(c.Item.ServerItem, path))?.Content;

        internal static bool Same(string path, string other) => string.Equals(path, other, StringComparison.OrdinalIgnoreCase);

        internal static bool Under(string path, string root) => Same(path, root) || path.StartsWith(root.TrimEnd('/') + "/", StringComparison.OrdinalIgnoreCase);
    }

    public class VersionControlArtifactProvider
    {
        readonly VersionControlServer server;

        internal VersionControlArtifactProvider(VersionControlServer server)
        {
            this.server = server;
        }

        public Changeset GetChangeset(Uri artifactUri)
        {
            string uri = artifactUri.OriginalString;
            Changeset changeset = uri.StartsWith(ExternalLink.ChangesetUri, StringComparison.OrdinalIgnoreCase) && int.TryParse(uri.Substring(ExternalLink.ChangesetUri.Length), out int id)
                ? server.Changesets.FirstOrDefault(c => c.ChangesetId == id) : null;
            return changeset ?? throw new ArgumentException("No changeset at " + uri);
        }
    }

    public class Changeset
    {
        public int ChangesetId { get; internal set; }
        public string Comment { get; internal set; }
        public DateTime CreationDate { get; internal set; }
        public string OwnerDisplayName { get; internal set; }
        public Change[] Changes { get; internal set; }
    }

    public class Change
    {
        internal string Content, Source;
        internal int SourceChangeset;

        internal Change() { }

        internal Change(XElement change)
        {
            ChangeType type = (ChangeType)Enum.Parse(typeof(ChangeType), (string)change.Attribute("Type"));
            Source = (string)change.Attribute("Source");
            SourceChangeset = (int?)change.Attribute("SourceChangeset") ?? 0;
            Item = new Item { ServerItem = (string)change.Attribute("Path"), ItemType = (string)change.Attribute("ItemType") == "Folder" ? ItemType.Folder : ItemType.File };
            ChangeType = Source == null ? type : type | ChangeType.Merge;
            Content = Item.ItemType == ItemType.Folder || type == ChangeType.Delete ? null : change.Value;
        }

        public Item Item { get; internal set; }
        public ChangeType ChangeType { get; internal set; }
    }

    public class Item
    {
        public string ServerItem { get; internal set; }
        public ItemType ItemType { get; internal set; }
    }

    public enum ItemType { Folder, File }

    [Flags]
    public enum ChangeType { None = 0, Add = 1, Edit = 2, Delete = 4, Merge = 8 }

    public class ItemIdentifier
    {
        public ItemIdentifier(string item)
        {
            Item = item;
        }

        public string Item { get; }
        public bool IsDeleted { get; internal set; }
    }

    public class BranchObject
    {
        internal BranchObject(ItemIdentifier rootItem)
        {
            Properties = new BranchProperties { RootItem = rootItem };
        }

        public BranchProperties Properties { get; }
    }

    public class BranchProperties
    {
        public ItemIdentifier RootItem { get; internal set; }
    }

    public class ExtendedMerge { }

    public class Workstation
    {
        public static Workstation Current { get; } = new Workstation();

        public WorkspaceInfo[] GetAllLocalWorkspaceInfo() =>
            TfsTeamProjectCollectionFactory.Opened.Values.SelectMany(c => c.GetService<VersionControlServer>().Workspaces).Select(w => new WorkspaceInfo(w)).ToArray();
    }

    public class WorkspaceInfo
    {
        readonly Workspace workspace;

        internal WorkspaceInfo(Workspace workspace)
        {
            this.workspace = workspace;
        }

        public Workspace GetWorkspace(TfsTeamProjectCollection tfs) =>
            workspace.Server.Collection == tfs ? workspace : throw new InvalidOperationException("The workspace " + workspace.Name + " belongs to another collection.");
    }

    public class WorkingFolder
    {
        internal WorkingFolder(string serverItem, string localItem)
        {
            ServerItem = serverItem;
            LocalItem = localItem;
        }

        public string ServerItem { get; }
        public string LocalItem { get; }
    }

    public class Workspace
    {
        internal readonly VersionControlServer Server;
        internal readonly string Name;
        readonly List<PendingChange> pending = new List<PendingChange>();
        readonly List<Conflict> conflicts = new List<Conflict>();

        internal Workspace(VersionControlServer server, XElement workspace, string folder)
        {
            Server = server;
            Name = (string)workspace.Attribute("Name");
            Folders = workspace.Elements("Folder").Select(f => new WorkingFolder((string)f.Attribute("Server"), Path.Combine(folder, (string)f.Attribute("Local")))).ToArray();
        }

        public WorkingFolder[] Folders { get; }

        /// <summary>
        /// Ignores the requested version and the options and writes the latest content of every
        /// mapped path under the item; the real Get fetches the version asked for.
        /// </summary>
        public void Get(GetRequest request, GetOptions options)
        {
            IEnumerable<string> paths = Server.Changesets.SelectMany(c => c.Changes).Select(c => c.Item.ServerItem).Distinct(StringComparer.OrdinalIgnoreCase);
            foreach (string path in paths.Where(p => VersionControlServer.Under(p, request.ItemSpec.Item) && LocalItem(p) != null))
            {
                string content = Server.Content(path, int.MaxValue);
                if (content != null)
                    Write(path, content);
            }
        }

        /// <summary>
        /// Ignores lock level, recursion and merge options, and keeps no merge history, so each
        /// call merges every change in the range again and writes target files at once; the real
        /// client tracks what was already merged and honours these options.
        /// </summary>
        public GetStatus Merge(string sourcePath, string targetPath, VersionSpec versionFrom, VersionSpec versionTo, LockLevel lockLevel, RecursionType recursion, MergeOptions mergeOptions)
        {
            var status = new GetStatus();
            int from = ((ChangesetVersionSpec)versionFrom).ChangesetId, to = ((ChangesetVersionSpec)versionTo).ChangesetId;
            foreach (Changeset changeset in Server.Changesets.Where(c => c.ChangesetId >= from && c.ChangesetId <= to).ToList())
                foreach (Change change in changeset.Changes.Where(c => VersionControlServer.Under(c.Item.ServerItem, sourcePath)))
                {
                    string target = targetPath + change.Item.ServerItem.Substring(sourcePath.Length);
                    if (LocalItem(target) == null)
                    {
                        status.NumFailures++;
                        continue;
                    }
                    PendingChange pendingChange = pending.Find(p => VersionControlServer.Same(p.ServerItem, target));
                    string mine = pendingChange != null ? pendingChange.Content : Server.Content(target, int.MaxValue);
                    string before = Server.Content(change.Item.ServerItem, changeset.ChangesetId - 1);
                    if (pendingChange == null)
                        pending.Add(pendingChange = new PendingChange { ServerItem = target });
                    pendingChange.ChangeType = ChangeType.Merge | change.ChangeType;
                    pendingChange.Source = change.Item.ServerItem;
                    pendingChange.SourceChangeset = changeset.ChangesetId;
                    conflicts.RemoveAll(c => c.Change == pendingChange);
                    bool takesSource = mine == before || mine == null && change.ChangeType.HasFlag(ChangeType.Add);
                    pendingChange.Content = takesSource ? change.Content : mine;
                    if (takesSource)
                        status.NumOperations++;
                    else
                    {
                        status.NumConflicts++;
                        if (mine == change.Content)
                            status.NumResolvedConflicts++;
                        else
                            conflicts.Add(new Conflict { ServerPath = target, LocalPath = LocalItem(target), Base = before, Theirs = change.Content, Change = pendingChange });
                    }
                    Write(target, pendingChange.Content);
                }
            return status;
        }

        /// <summary>
        /// Ignores recursive; the real query uses it to decide whether items below the filter paths
        /// count.
        /// </summary>
        public Conflict[] QueryConflicts(string[] pathFilters, bool recursive) =>
            conflicts.Where(c => c.Resolution == Resolution.None && pathFilters.Any(p => VersionControlServer.Under(c.ServerPath, p))).ToArray();

        /// <summary>
        /// Acts only with MergingContentConflictsOnly, and merges line by line only when base,
        /// yours and theirs have equal line counts, otherwise leaving the conflict; the real client
        /// runs a full three-way text merge.
        /// </summary>
        public void AutoResolveValidConflicts(Conflict[] conflicts, AutoResolveOptions resolveOptions)
        {
            if (!resolveOptions.HasFlag(AutoResolveOptions.MergingContentConflictsOnly))
                return;
            foreach (Conflict conflict in conflicts.Where(c => c.Resolution == Resolution.None && c.Base != null && c.Theirs != null && c.Change.Content != null))
            {
                string[] original = conflict.Base.Split('\n'), yours = conflict.Change.Content.Split('\n'), theirs = conflict.Theirs.Split('\n');
                if (original.Length != yours.Length || original.Length != theirs.Length)
                    continue;
                string[] merged = original.Select((line, i) => yours[i] == line ? theirs[i] : theirs[i] == line || theirs[i] == yours[i] ? yours[i] : null).ToArray();
                if (!merged.Contains(null))
                    Resolve(conflict, Resolution.AcceptMerge, string.Join("\n", merged));
            }
        }

        public PendingChange[] GetPendingChanges() => pending.ToArray();

        /// <summary>
        /// Ignores the check-in note and policy override and links each work item by adding to its
        /// link list directly, while the real server records the association itself.
        /// </summary>
        public int CheckIn(PendingChange[] changes, string comment, object checkinNote, WorkItemCheckinInfo[] workItemChanges, object policyOverride)
        {
            Conflict open = QueryConflicts(changes.Select(c => c.ServerItem).ToArray(), true).FirstOrDefault();
            if (open != null)
                throw new InvalidOperationException("Resolve the conflict on " + open.ServerPath + " before checking in.");
            var changeset = new Changeset
            {
                ChangesetId = Server.Changesets.Select(c => c.ChangesetId).DefaultIfEmpty().Max() + 1,
                Comment = comment,
                CreationDate = DateTime.Now,
                OwnerDisplayName = Server.Collection.AuthorizedIdentity.DisplayName,
                Changes = changes.Select(p => new Change
                {
                    Item = new Item { ServerItem = p.ServerItem, ItemType = ItemType.File },
                    ChangeType = p.ChangeType,
                    Content = p.Content,
                    Source = p.Source,
                    SourceChangeset = p.SourceChangeset
                }).ToArray()
            };
            Server.Changesets.Add(changeset);
            foreach (WorkItemCheckinInfo info in workItemChanges)
                info.WorkItem.Links.Add(new ExternalLink(ExternalLink.ChangesetUri + changeset.ChangesetId));
            pending.RemoveAll(changes.Contains);
            conflicts.RemoveAll(c => changes.Contains(c.Change));
            return changeset.ChangesetId;
        }

        internal void Resolve(Conflict conflict, Resolution resolution, string content)
        {
            conflict.Resolution = resolution;
            conflict.Change.Content = content;
            Write(conflict.ServerPath, content);
        }

        string LocalItem(string serverPath)
        {
            WorkingFolder folder = Folders.Where(f => VersionControlServer.Under(serverPath, f.ServerItem)).OrderBy(f => f.ServerItem.Length).LastOrDefault();
            return folder == null ? null : folder.LocalItem + serverPath.Substring(folder.ServerItem.Length).Replace('/', Path.DirectorySeparatorChar);
        }

        void Write(string serverPath, string content)
        {
            string local = LocalItem(serverPath);
            if (content != null)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(local));
                File.WriteAllText(local, content);
            }
            else if (File.Exists(local))
                File.Delete(local);
        }
    }

    public class GetRequest
    {
        /// <summary>
        /// The version is dropped here; the real request keeps it for Get.
        /// </summary>
        public GetRequest(ItemSpec itemSpec, VersionSpec versionSpec)
        {
            ItemSpec = itemSpec;
        }

        public ItemSpec ItemSpec { get; }
    }

    public class ItemSpec
    {
        /// <summary>
        /// Recursion is dropped here, unlike the real ItemSpec, which keeps it.
        /// </summary>
        public ItemSpec(string item, RecursionType recursionType)
        {
            Item = item;
        }

        public string Item { get; }
    }

    public class VersionSpec
    {
        public static readonly VersionSpec Latest = new VersionSpec();
    }

    public class ChangesetVersionSpec : VersionSpec
    {
        public ChangesetVersionSpec(string changeset)
        {
            ChangesetId = int.Parse(changeset);
        }

        public int ChangesetId { get; }

        public override string ToString() => "C" + ChangesetId;
    }

    public class GetStatus
    {
        public int NumOperations { get; internal set; }
        public int NumConflicts { get; internal set; }
        public int NumFailures { get; internal set; }
        public int NumResolvedConflicts { get; internal set; }
    }

    public class PendingChange
    {
        internal string Content, Source;
        internal int SourceChangeset;
        internal ChangeType ChangeType;

        public string ServerItem { get; internal set; }
    }

    public class Conflict
    {
        internal string Base, Theirs;
        internal PendingChange Change;

        public string ServerPath { get; internal set; }
        public string LocalPath { get; internal set; }
        public Resolution Resolution { get; internal set; }
    }

    public enum Resolution { None, AcceptMerge, AcceptTheirs, AcceptYours }

    [Flags]
    public enum AutoResolveOptions { MergingContentConflictsOnly = 1, MergingRenameAndEdit = 2, NonConflictingRenameAndEdit = 4 }

    public enum LockLevel { None }

    public enum MergeOptions { ForceMerge }

    public enum GetOptions { None }

    public enum RecursionType { Full }

    public class WorkItemCheckinInfo
    {
        /// <summary>
        /// The action is dropped, so a work item is never resolved, unlike the real client, where
        /// the Resolve action closes it.
        /// </summary>
        public WorkItemCheckinInfo(WorkItem workItem, WorkItemCheckinAction checkinAction)
        {
            WorkItem = workItem;
        }

        internal WorkItem WorkItem { get; }
    }

    public enum WorkItemCheckinAction { Associate }
}

namespace Microsoft.TeamFoundation.VersionControl.Controls
{
    public class ControlAddItemsExclude { }

    static class DialogResolveConflicts
    {
        /// <summary>
        /// Asks about each open conflict with a message box and can only take the source or target
        /// text whole, while the real Resolve Conflicts dialog also offers a content merge.
        /// </summary>
        static void ResolveConflicts(Workspace workspace, string[] paths, bool recursive, object owner)
        {
            foreach (Conflict conflict in workspace.QueryConflicts(paths ?? new[] { "$/" }, recursive))
            {
                DialogResult answer = MessageBox.Show("Conflict on " + conflict.ServerPath + ".\r\nYes: take the source version. No: keep the target version. Cancel: leave it open.",
                    "Resolve conflicts", MessageBoxButtons.YesNoCancel);
                if (answer == DialogResult.Yes)
                    workspace.Resolve(conflict, Resolution.AcceptTheirs, conflict.Theirs);
                else if (answer == DialogResult.No)
                    workspace.Resolve(conflict, Resolution.AcceptYours, conflict.Change.Content);
            }
        }
    }
}
