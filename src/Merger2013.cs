/*
 * Merges chosen changesets from one branch to another of a team project, driven by public calls
 * that share the fields below. Initialize connects to a project collection and picks a project;
 * getBranchListTable and DetermineWorkSpaces fix the source and target server paths and the local
 * workspaces that map them. FillMergeTable then queries the chosen work items, keeps their linked
 * changesets that touch the source branch and have no recorded merge into the target, and fills
 * mergeTable and changeSetDetailsTable. MergeChangeSet merges one changeset into the target
 * workspace, resolves conflicts and checks in only the pending changes that belong to that
 * changeset, while StartBulkMerge calls it row by row as long as bulkmergeStarted stays true. Log
 * text, waiting changes and conflicts go out through three static delegates that the host sets.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Microsoft.TeamFoundation.Client;
using Microsoft.TeamFoundation.VersionControl.Client;
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using System.Reflection;
using System.Windows.Forms;
using System.IO;
using Microsoft.TeamFoundation.VersionControl.Controls;
using Microsoft.TeamFoundation.Server;

namespace MergerProject
{
    /// <summary>
    /// All connection, project, branch and workspace state lives in public mutable fields, so the
    /// methods depend on call order: Initialize first, then DetermineWorkSpaces, then
    /// FillMergeTable, before any merge or check-in.
    /// </summary>
    public class Merger2013 : IMerger
    {
        public TfsTeamProjectCollection teamProjectCollection = null;
        public WorkItemCollection wiCollection = null;
        /// <summary>
        /// Set by FillMergeTable to one entry per queried work item, each holding the changesets of
        /// that work item that are still to be merged.
        /// </summary>
        public List<FilteredWorkItemChangests> fwicList = null;
        /// <summary>
        /// Taken from versionControlServer in Initialize; turns changeset artifact links on work
        /// items into Changeset objects.
        /// </summary>
        VersionControlArtifactProvider artifactProvider = null;
        VersionControlServer versionControlServer = null;
        public Project project = null;
        public WorkItemStore workItemStore = null;
        public string sourceBranchName = string.Empty;
        public string targetBranchName = string.Empty;
        /// <summary>
        /// Both paths are built by DetermineWorkSpaces as "$/" + project + "/" + branch and serve
        /// as merge source and target and as the prefixes used when matching paths.
        /// </summary>
        public string sourceBranchServerPath = string.Empty;
        public string targetBranchServerPath = string.Empty;
        public List<BranchObject> branchList = new List<BranchObject>();
        /// <summary>
        /// Set by DetermineWorkSpaces and left null when no local workspace maps the branch or the
        /// project root; the Get, Merge and CheckIn calls below use them directly.
        /// </summary>
        public Workspace sourceWorkspace = null;
        public Workspace destWorkspace = null;
        string _tfsUrl;
        public string tfsUrl
        {
            get
            {
                return _tfsUrl;

            }
            set
            {
                _tfsUrl = value;
            }
        }
        DataTable _mergeTable;
        /// <summary>
        /// One row per changeset to merge, sorted by changeset id; the Merged column holds the
        /// strings "True" or "False" and is updated by StartBulkMerge.
        /// </summary>
        public DataTable mergeTable
        {
            get
            {
                return _mergeTable;

            }
            set
            {
                _mergeTable = value;
            }
        }
        /// <summary>
        /// Collects merge text between logger calls and is emptied only after being handed to
        /// _loggerDelegate, so without a logger it keeps growing from merge to merge.
        /// </summary>
        public string mergeLog = string.Empty;
        public DataTable serverTable = null;
        TFSServerList _myCustomServerList;
        public TFSServerList myCustomServerList
        {
            get
            {
                return _myCustomServerList;

            }
            set
            {
                _myCustomServerList = value;
            }
        }
        public ProjectInfo[] projectList = null;
        DataTable _changeSetDetailsTable;
        /// <summary>
        /// One row per change of each listed changeset: changeset id as text, the change's server
        /// path and its change type. MergeChangeSet filters it by changeset id to pick which
        /// pending changes to check in.
        /// </summary>
        public DataTable changeSetDetailsTable
        {
            get
            {
                return _changeSetDetailsTable;

            }
            set
            {
                _changeSetDetailsTable = value;
            }
        }
        bool _bulkmergeStarted;
        /// <summary>
        /// Serves as the run flag of StartBulkMerge and also decides whether MergeChangeSet asks
        /// before checking in; MergeChangeSet clears it when the user declines or conflicts remain.
        /// </summary>
        public bool bulkmergeStarted
        {
            get
            {
                return _bulkmergeStarted;

            }
            set
            {
                _bulkmergeStarted = value;
            }
        }
        public TfsConfigurationServer serverConfig = null;
        /// <summary>
        /// The pending changes left over by the last MergeChangeSet call; OnlyCheckIn checks in a
        /// chosen subset of them.
        /// </summary>
        public PendingChange[] waitingChanges = null;
        string _selectedUser;
        public string selectedUser
        {
            get
            {
                return _selectedUser;

            }
            set
            {
                _selectedUser = value;
            }
        }
        string _selectedProjectName;
        public string selectedProjectName
        {
            get
            {
                return _selectedProjectName;
            }
            set
            {
                _selectedProjectName = value;
            }
        }
        public DataTable projectListTable;
        DataTable _branchTable;
        public DataTable branchTable
        {
            get
            {
                return _branchTable;

            }
            set
            {
                _branchTable = value;
            }
        }
        public RegisteredProjectCollection[] registeredProjectCollection;
        public RegisteredProjectCollection selectedProjectCollection;
        List<string> _workItemIDs;
        /// <summary>
        /// Work item ids as text; entries that do not parse as an int are dropped when the query is
        /// built.
        /// </summary>
        public List<string> workItemIDs
        {
            get
            {
                return _workItemIDs;

            }
            set
            {
                _workItemIDs = value;
            }
        }

        /// <summary>
        /// The delegate fields are static, so every instance shares the same handlers; the logger
        /// receives blocks of mergeLog text.
        /// </summary>
        public delegate void LoggerDelegate(string text);
        public static LoggerDelegate _loggerDelegate;

        /// <summary>
        /// MergeChangeSet calls it once per pending change that was not checked in, with the
        /// check-in comment and the work item id, and always passes false for clear.
        /// </summary>
        public delegate void PendingChangesDelegate(string text, bool clear, string comment, string workitemid);
        public static PendingChangesDelegate _pendingChangesDelegate;

        /// <summary>
        /// Called with an empty text and clear set to true to empty the host's list, and with a
        /// conflict's server path and false once per conflict.
        /// </summary>
        public delegate void conflictsDelegate(string text, bool clear);
        public static conflictsDelegate _conflictsDelegate;

        /// <summary>
        /// Builds a Name/Url table for choosing a server: the registered project collections when
        /// there are any, otherwise the custom server list. On an exception the error is shown and
        /// the table built up to that point is returned.
        /// </summary>
        public DataTable GetServers()
        {
            try
            {
                serverTable = new DataTable();
                serverTable.Columns.Add("Name");
                serverTable.Columns.Add("Url");

                if (registeredProjectCollection != null && registeredProjectCollection.Count() > 0)
                {
                    foreach (RegisteredProjectCollection p in registeredProjectCollection)
                    {
                        DataRow nr = serverTable.NewRow();
                        nr[0] = p.Name;
                        nr[1] = p.Uri;
                        

                        serverTable.Rows.Add(nr);
                    }
                }
                else if (myCustomServerList != null && myCustomServerList.serverList != null)
                {
                    foreach (var serv in myCustomServerList.serverList)
                    {
                        DataRow nr = serverTable.NewRow();
                        // Custom entries carry only a URL, so it fills both columns.
                        nr[0] = serv.TfsUrl;
                        nr[1] = serv.TfsUrl;

                        serverTable.Rows.Add(nr);
                    }
                }

            }
            catch(Exception ex)
            {
                MessageBox.Show(ex.Message + " "+ex.StackTrace);
            }
            return serverTable;
        }

        /// <summary>
        /// Connects to a project collection and picks a project. url is matched as a substring of
        /// each collection's URI, with the first collection as fallback, and defaultProjectName
        /// falls back to the first project when no project has that name. Afterwards tfsUrl,
        /// workItemStore, versionControlServer, artifactProvider and selectedProjectName are set,
        /// which the other methods need.
        /// </summary>
        public void Initialize(string url, string defaultProjectName)
        {
            bool exist = false;
            bool existProjectName = false;

            // When this client has no registered collections, each custom server is registered
            // first, so that the second lookup below finds it.
            registeredProjectCollection = RegisteredTfsConnections.GetProjectCollections();
            if ((registeredProjectCollection == null || registeredProjectCollection.Count() == 0) && myCustomServerList != null && myCustomServerList.serverList != null)
            {
                foreach (var server in myCustomServerList.serverList)
                {
                    RegisteredTfsConnections.RegisterProjectCollection(TfsTeamProjectCollectionFactory.GetTeamProjectCollection(new Uri(server.TfsUrl)));
                }
            }
            registeredProjectCollection = RegisteredTfsConnections.GetProjectCollections();
            if (registeredProjectCollection != null && registeredProjectCollection.Count() > 0)
            {
                foreach (RegisteredProjectCollection proj in registeredProjectCollection)
                {
                    // A plain substring test: the first collection whose absolute URI contains url
                    // is taken and the loop stops there, so a short url can match a collection
                    // other than the intended one.
                    if (proj.Uri.AbsoluteUri.Contains(url))
                    {
                        selectedProjectCollection = proj;
                        exist = true;
                        break;
                    }
                }
                if (!exist)
                {
                    selectedProjectCollection = registeredProjectCollection.First();
                }
                teamProjectCollection = TfsTeamProjectCollectionFactory.GetTeamProjectCollection(selectedProjectCollection);
            }
            else if (myCustomServerList != null && myCustomServerList.serverList != null && myCustomServerList.serverList.Count > 0)
            {
                foreach (var server in myCustomServerList.serverList)
                {
                    if (server.TfsUrl.Contains(url))
                    {
                        teamProjectCollection = TfsTeamProjectCollectionFactory.GetTeamProjectCollection(new Uri(server.TfsUrl));
                        exist = true;
                        break;
                    }
                }
                if (teamProjectCollection == null)
                    teamProjectCollection = TfsTeamProjectCollectionFactory.GetTeamProjectCollection(new Uri(myCustomServerList.serverList.First().TfsUrl));
            }


            ICommonStructureService css = (ICommonStructureService)teamProjectCollection.GetService(typeof(ICommonStructureService));
            // projectList is kept for getProjectsDataTable and for the project fallback below.
            projectList = css.ListAllProjects();

            foreach (ProjectInfo pr in projectList)
            {
                if (pr.Name == defaultProjectName)
                {
                    existProjectName = true;
                    break;
                }
            }
            // With an empty project list, First throws here.
            if (!existProjectName)
            {
                defaultProjectName = projectList.First().Name;

            }

            tfsUrl = teamProjectCollection.Uri.AbsoluteUri;
            // The services below are fetched after authenticating, and the version control server
            // supplies the artifact provider used to resolve changeset links.
            teamProjectCollection.Authenticate();
            workItemStore = (WorkItemStore)teamProjectCollection.GetService(typeof(WorkItemStore));
            versionControlServer = teamProjectCollection.GetService<VersionControlServer>();
            artifactProvider = versionControlServer.ArtifactProvider;

            if (string.IsNullOrEmpty(defaultProjectName))
            {
                selectedProjectName = projectList[0].Name;

            }
            else
                selectedProjectName = defaultProjectName;
        }

        /// <summary>
        /// Returns the display name of the identity the collection was authenticated as, so
        /// Initialize must have run.
        /// </summary>
        public string getUserName()
        {
            return teamProjectCollection.AuthorizedIdentity.DisplayName;
        }


        /// <summary>
        /// Brings both branch paths to their latest version in their workspaces, then queries the
        /// listed work items within the selected project, leaving out items in the state
        /// '15-Production (Closed)'. Needs DetermineWorkSpaces to have set the workspaces and paths
        /// first. Returns the WorkItemCollection typed as Object, which getWorkItemsChangeSetList
        /// casts back.
        /// </summary>
        public Object GetWorkItemListFromWorkItemIds(List<string> workItemIDList)
        {
            WorkItemCollection result = null;

            // {0} receives the comma-separated id list through string.Format, and @project is
            // bound from queryContext.
            string queryWIData = "select" +
                    "[System.Id], [System.WorkItemType], [System.Title], [System.AssignedTo], [System.State]" +
                  " from WorkItems" +
                  " where [System.TeamProject] = @project and [System.WorkItemType] <> '' " +
                  "and [System.State] <> '15-Production (Closed)'  and [System.ID] In({0}) order by" +
                  "[System.Id]";

            GetRequest request = new GetRequest(new ItemSpec(sourceBranchServerPath, RecursionType.Full), VersionSpec.Latest);
            sourceWorkspace.Get(request, GetOptions.None);
            request = new GetRequest(new ItemSpec(targetBranchServerPath, RecursionType.Full), VersionSpec.Latest);
            destWorkspace.Get(request, GetOptions.None);

            string ids = string.Empty;

            // Builds the id list: for "12", "x", "40" the entry that does not parse is skipped and
            // ids becomes "12,40"; the comma is only added when ids already holds a value.
            foreach (string id in workItemIDList)
            {
                int idValue;
                if (!int.TryParse(id, out idValue))
                    continue;
                if (!string.IsNullOrEmpty(ids))
                    ids += ",";
                ids += idValue;
            }

            // The ids are put into the query text itself rather than bound, which is why only
            // parsed integers go into it.
            QueryDefinition queryDefinition = new QueryDefinition("CustomQuery", string.Format(queryWIData, ids));
            Dictionary<string, string> queryContext = new Dictionary<string, string>();
            queryContext.Add("project", selectedProjectName);

            if (queryDefinition != null)
            {
                result = workItemStore.Query(queryDefinition.QueryText, queryContext);
            }
            return result;
        }


        /// <summary>
        /// For each work item, collects the linked changesets that touch the source branch and have
        /// no merge into the target branch recorded. Every work item yields an entry, even when its
        /// list ends up empty, and FillMergeTable then adds no rows for it.
        /// </summary>
        public List<FilteredWorkItemChangests> getWorkItemsChangeSetList(Object _workItemCollection)
        {
            // This local list hides the fwicList field; the field only gets the return value in
            // FillMergeTable.
            List<FilteredWorkItemChangests> fwicList = new List<FilteredWorkItemChangests>();
            foreach (WorkItem wi in (WorkItemCollection)_workItemCollection)
            {
                FilteredWorkItemChangests fwic = new FilteredWorkItemChangests();
                fwic.workitemID = wi.Id.ToString();
                fwic.workitemDesc = wi.Title;
                // Only the external links to changeset artifacts are taken; links to builds,
                // versioned items or test results are skipped.
                Changeset[] changesets = wi.Links.OfType<ExternalLink>()
                .Where(link => link.LinkedArtifactUri.StartsWith("vstfs:///VersionControl/Changeset/", StringComparison.OrdinalIgnoreCase))
                .Select(link => artifactProvider.GetChangeset(
                new Uri(link.LinkedArtifactUri))).ToArray();

                // shoulduse marks a changeset that touches the source branch and contain marks one
                // already merged into the target; only a changeset with shoulduse and not contain
                // is kept.
                foreach (Changeset chngSet in changesets)
                {
                    bool contain = false;
                    bool shoulduse = false;
                    // The changeset belongs to the source branch when any of its changes lies in
                    // the source branch.
                    if (chngSet.Changes.Any(change => (change.Item.ItemType == ItemType.File || change.Item.ItemType == ItemType.Folder) &&
                        change.Item.ServerItem.Contains(sourceBranchServerPath)))
                    {
                        shoulduse = true;
                        List<string> targetBranches = new List<string>();
                        targetBranches.Add(targetBranchServerPath);
                        // TrackMerges is asked whether this one changeset, taken from the source
                        // branch, has reached the target branch; any ExtendedMerge returned counts
                        // as merged, so the changeset is not offered again.
                        ExtendedMerge[] merges = versionControlServer.TrackMerges(
                           new int[] { chngSet.ChangesetId },
                           new ItemIdentifier(sourceBranchServerPath),
                           targetBranches.Select(b => new ItemIdentifier(b)).ToArray(),
                           null);
                        if (merges.Count() > 0)
                        {
                            contain = true;

                        }

                    }
                    if (!contain && shoulduse)
                        fwic.changeSetList.Add(chngSet);
                }
                fwicList.Add(fwic);
            }

            return fwicList;
        }
        /// <summary>
        /// Runs the whole preparation: queries the work items, filters their changesets, then fills
        /// mergeTable with one row per changeset and changeSetDetailsTable with one row per change.
        /// A changeset linked to two listed work items gets two rows in mergeTable, and its changes
        /// appear twice in the details table.
        /// </summary>
        public void FillMergeTable()
        {
            // wiCollection is kept because MergeChangeSet and OnlyCheckIn look up the work item to
            // associate in it.
            wiCollection = GetWorkItemListFromWorkItemIds(workItemIDs) as WorkItemCollection;
            fwicList = getWorkItemsChangeSetList(wiCollection);
            mergeTable = GetMergeChangeSetTable();
            changeSetDetailsTable = GetMergeChangeSetDetailTable();
            foreach (FilteredWorkItemChangests fwic in fwicList)
            {
                for (int i = 0; i < fwic.changeSetList.Count; i++)
                {
                    Changeset chngSet = fwic.changeSetList[i] as Changeset;
                    DataRow newrw = mergeTable.NewRow();
                    newrw["WorkitemId"] = fwic.workitemID;
                    newrw["ChangeSetID"] = chngSet.ChangesetId;
                    newrw["Title"] = chngSet.Comment;
                    newrw["Merged"] = "False";
                    // The date is stored as day.month.year text, so this column does not sort in
                    // date order.
                    newrw["CheckInDate"] = string.Format("{0:dd.MM.yyyy HH:mm:ss}", chngSet.CreationDate);
                    newrw["User"] = chngSet.OwnerDisplayName;
                    string chngsetStr = chngSet.ChangesetId.ToString();
                    // Each change becomes a details row keyed by the changeset id as text and
                    // holding the changeset's own server path for that change.
                    for (int j = 0; j < chngSet.Changes.Count(); j++)
                    {
                        DataRow newrw2 = changeSetDetailsTable.NewRow();
                        newrw2[0] = chngsetStr;
                        newrw2[1] = chngSet.Changes[j].Item.ServerItem ;
                        newrw2[2] = chngSet.Changes[j].ChangeType.ToString();
                        changeSetDetailsTable.Rows.Add(newrw2);
                    }

                    // Column 0 holds the work item id, so a row is added only when that id text is
                    // non-empty.
                    if (newrw[0] != null && !string.IsNullOrEmpty(newrw[0].ToString()))
                        mergeTable.Rows.Add(newrw);
                }


            }

            // Sorting through DefaultView and ToTable replaces mergeTable with a new sorted table;
            // ChangeSetID is typed int, so the order is numeric, with 98 before 102.
            mergeTable.DefaultView.Sort = "ChangeSetID asc";
            mergeTable = mergeTable.DefaultView.ToTable();

        }


        /// <summary>
        /// The column order matters: StartBulkMerge reads index 0 as work item id, 1 as changeset
        /// id and 2 as the comment.
        /// </summary>
        public DataTable GetMergeChangeSetTable()
        {
            DataTable mergeTable = new DataTable("MergeTable");
            mergeTable.Columns.Add("WorkitemId");
            mergeTable.Columns.Add("ChangeSetID", typeof(int));
            mergeTable.Columns.Add("Title");
            mergeTable.Columns.Add("CheckInDate");
            mergeTable.Columns.Add("User");
            mergeTable.Columns.Add("Merged");

            return mergeTable;
        }
        /// <summary>
        /// ChangeSetID is an untyped string column here, so MergeChangeSet's Select compares it
        /// against a quoted value.
        /// </summary>
        public DataTable GetMergeChangeSetDetailTable()
        {
            DataTable mergeTable = new DataTable("MergeChangeSetDetail");
            mergeTable.Columns.Add("ChangeSetID");
            mergeTable.Columns.Add("FileName");
            mergeTable.Columns.Add("CheckInType");

            return mergeTable;
        }

       


        /// <summary>
        /// Opens the conflict resolution dialog of the version control controls library by
        /// reflection: it finds the type named DialogResolveConflicts in the assembly that holds
        /// ControlAddItemsExclude and calls its non-public static ResolveConflicts with the
        /// workspace and three fixed arguments. If the type or the member is not found, the
        /// exception is shown in a message box and the method returns normally.
        /// </summary>
        public void ShowResolveConflictsDlg(object wrkspc)
        {
            try
            {
                Assembly myAssembly = Assembly.GetAssembly(typeof(ControlAddItemsExclude));
                var type = myAssembly.GetTypes().FirstOrDefault(x => x.Name == "DialogResolveConflicts");
                type.InvokeMember("ResolveConflicts", BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.InvokeMethod, null, null, new object[] { wrkspc, null, true, null });
            }

            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString());
            }
        }
        /// <summary>
        /// Opens the same dialog for destWorkspace, then republishes what is still in conflict
        /// under the target branch: first a clearing call, then one call per conflict path.
        /// </summary>
        public void ShowResolveConflictsDlg()
        {
            try
            {
                Assembly myAssembly = Assembly.GetAssembly(typeof(ControlAddItemsExclude));
                var type = myAssembly.GetTypes().FirstOrDefault(x => x.Name == "DialogResolveConflicts");
                type.InvokeMember("ResolveConflicts", BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.InvokeMethod, null, null, new object[] { destWorkspace, null, true, null });
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString());
            }
            _conflictsDelegate(string.Empty, true);

            //check for conflicts
            Conflict[] conflicts = null;
            // The true argument makes the query recursive below the target branch path.
            conflicts = destWorkspace.QueryConflicts(new string[] { targetBranchServerPath },true);
            if (conflicts != null)
            {
                for (int i = 0; i < conflicts.Length; i++)
                {
                    _conflictsDelegate(conflicts[i].ServerPath , false);
                }
            }
            else
            {
                _conflictsDelegate(string.Empty,true);

            }

        }

        /// <summary>
        /// Lists the Windows user accounts among the members of the "Project Collection Valid
        /// Users" group as UserID (account name) and UserName (display name), sorted by display
        /// name.
        /// </summary>
        public DataTable getAllUsersTable()
        {
            IGroupSecurityService igss = teamProjectCollection.GetService<IGroupSecurityService>();
            // The expanded read returns the group with its member SIDs; the second read turns
            // those SIDs into identities without reading their own memberships.
            Identity id = igss.ReadIdentity(SearchFactor.AccountName, "Project Collection Valid Users", QueryMembership.Expanded);
            Identity[] values = igss.ReadIdentities(SearchFactor.Sid, id.Members, QueryMembership.None);
            DataTable temp = new DataTable();
            temp.Columns.Add("UserID");
            temp.Columns.Add("UserName");


            foreach (Microsoft.TeamFoundation.Server.Identity item in values)
            {
                // Groups and identities of other types are left out.
                if (item.Type == IdentityType.WindowsUser)
                {

                    DataRow drrow = temp.NewRow();
                    drrow[0] = item.AccountName;
                    drrow[1] = item.DisplayName;
                    temp.Rows.Add(drrow);
                }
            }

            // DefaultView.ToTable returns a new sorted copy, which takes the place of temp.
            if (values != null && values.Count() > 0)
            {
                temp.DefaultView.Sort = "UserName asc";
                temp = temp.DefaultView.ToTable();
            }

            return temp;

        }
        /// <summary>
        /// Lists the work items of the selected project last changed by selectedUser, highest id
        /// first, each as a wiid and a label of id and title, so item 40 titled "Fix login" gets
        /// the label "40=&gt;Fix login".
        /// </summary>
        public DataTable getUserWorkItemListTable()
        {
            DataTable temp = new DataTable();
            // A list of its own, so that the work items of the merge table stay as they are.
            WorkItemCollection userWorkItems = null;
            try
            {               
                // @project and @user are bound from queryContext, so no input enters the query
                // text.
                string queryWIData = "select" +
              "[System.Id], [System.WorkItemType], [System.Title], [System.AssignedTo], [System.State]" +
             " from WorkItems" +
             " where [System.TeamProject] = @project and [System.WorkItemType] <> '' " +
             "and [System.State] <> '15-Production (Closed)' and [System.ChangedBy] = @user  order by" +
             "[System.Id] desc";

                QueryDefinition queryDefinition = new QueryDefinition("CustomQuery", queryWIData);
                Dictionary<string, string> queryContext = new Dictionary<string, string>();
                queryContext.Add("project", selectedProjectName);
                queryContext.Add("user", selectedUser);

                if (queryDefinition != null)
                {
                    userWorkItems = workItemStore.Query(queryDefinition.QueryText, queryContext);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message + " " + ex.InnerException);
            }
            temp.Columns.Add("wiid");
            temp.Columns.Add("desc");

            // When the query failed, the table is left empty.
            for (int i = 0; userWorkItems != null && i < userWorkItems.Count; i++)
            {
                DataRow dr = temp.NewRow();
                dr[0] = userWorkItems[i].Id;
                dr[1] = userWorkItems[i].Id + "=>" + userWorkItems[i].Title;

                temp.Rows.Add(dr);
            }
            return temp;
           

        }


        /// <summary>
        /// Returns one Name row per project loaded by Initialize, so projectList must already be
        /// set.
        /// </summary>
        public DataTable getProjectsDataTable()
        {
            DataTable temp = new DataTable();
            temp.Columns.Add("Name");

            foreach (ProjectInfo pj in projectList)
            {
                DataRow dr = temp.NewRow();
                dr[0] = pj.Name;

                temp.Rows.Add(dr);

            }
            return temp;
        }
        /// <summary>
        /// Finds branch objects on the server, keeps the ones under the selected project whose root
        /// item is not deleted, and returns their paths relative to the project. For project P,
        /// "$/P/Main/Dev" becomes "Main/Dev". branchList is rebuilt in the same order, so row i of
        /// branchTable matches branchList[i].
        /// </summary>
        public DataTable getBranchListTable()
        { 
            // With RecursionType.Full, child branches are returned as well as root branches.
            BranchObject[] branches = versionControlServer.QueryRootBranchObjects(RecursionType.Full);
            branchList = new List<BranchObject>();
            foreach (BranchObject bo in branches)
            {
                // The root item must lie under the project's own path and must not be deleted.
                if (bo.Properties.RootItem.Item.StartsWith("$/" + selectedProjectName + "/") && !bo.Properties.RootItem.IsDeleted)
                {
                    branchList.Add(bo);
                }

            }
            branchTable = new DataTable();

            branchTable.Columns.Add("Name");

            for (int i = 0; i < branchList.Count; i++)
            {
                DataRow dr = branchTable.NewRow();
                // Cutting "$/" + project + "/" off here lets DetermineWorkSpaces join the name
                // back into the same server path.
                dr[0] = branchList[i].Properties.RootItem.Item.Substring(("$/" + selectedProjectName).Length + 1);

                branchTable.Rows.Add(dr);
            }
            return branchTable;
        }

        /// <summary>
        /// Searches all local workspaces of this machine for one that maps the source branch and
        /// one that maps the target branch, then records both server paths and branch names. A
        /// workspace that maps the project root counts for both, and when several match, the last
        /// one seen wins.
        /// </summary>
        public void DetermineWorkSpaces(string sourceBranch, string destBranch)
        {
            // The workspaces of an earlier call are not kept for branches that have none.
            sourceWorkspace = null;
            destWorkspace = null;
            WorkspaceInfo[] infos = Workstation.Current.GetAllLocalWorkspaceInfo();
            for (int i = 0; i < infos.Length; i++)
            {
                // A workspace that cannot be opened for this collection throws and is skipped by
                // the empty catch.
                try
                {
                    Workspace workspaceItem = infos[i].GetWorkspace(teamProjectCollection);
                    foreach (WorkingFolder folder in workspaceItem.Folders)
                    {

                        // The comparison is exact, so a mapping of a subfolder of the branch or of
                        // a folder between the project root and the branch does not count.
                        if (folder.ServerItem == "$/" + selectedProjectName + "/" + sourceBranch || folder.ServerItem == "$/" + selectedProjectName)
                        {
                            sourceWorkspace = workspaceItem;
                        }
                        if (folder.ServerItem == "$/" + selectedProjectName + "/" + destBranch || folder.ServerItem == "$/" + selectedProjectName)
                        {
                            destWorkspace = workspaceItem;
                        }

                    }
                }
                catch (Exception)
                { 
                }
            }
         
            // The paths are set even when no workspace was found.
            sourceBranchServerPath = "$/" + selectedProjectName + "/" + sourceBranch;
            targetBranchServerPath = "$/" + selectedProjectName + "/" + destBranch;

            sourceBranchName = sourceBranch;
            targetBranchName = destBranch;

        }

        /// <summary>
        /// Merges a single changeset from source to target in destWorkspace and checks the result
        /// in, associated with workItemId. The steps are an optional get latest, a forced merge of
        /// that one changeset, automatic conflict resolution, the resolve dialog for what remains,
        /// and then narrowing the pending changes to the changeset's own items. Returns true only
        /// when a check-in took place; anything left is published and kept in waitingChanges for
        /// OnlyCheckIn.
        /// </summary>
        public bool MergeChangeSet(string workItemId, string changeSetId, string comment , bool GetLatest)
        {
            bool ischeckIned = false;
            // Using the same version as start and end merges only that changeset, so "1234" merges
            // changeset 1234 alone; ForceMerge merges it regardless of the recorded merge history.
            VersionSpec version = new ChangesetVersionSpec(changeSetId);
            if (GetLatest)
            {
                GetRequest request = new GetRequest(new ItemSpec(sourceBranchServerPath, RecursionType.Full), VersionSpec.Latest);
                sourceWorkspace.Get(request, GetOptions.None);
                request = new GetRequest(new ItemSpec(targetBranchServerPath, RecursionType.Full), VersionSpec.Latest);
                destWorkspace.Get(request, GetOptions.None);
            }
            GetStatus gstats = destWorkspace.Merge(sourceBranchServerPath, targetBranchServerPath, version, version,LockLevel.None,
                                                                            RecursionType.Full, MergeOptions.ForceMerge);
            mergeLog += "------------------------------------------------------------------------------------------------------";
            mergeLog = mergeLog + version + " merging...\r\n";
            // Files is operations plus conflicts, so 5 operations and 2 conflicts log 7.
            mergeLog += "Number of Files: " + (gstats.NumOperations + gstats.NumConflicts) + "\r\n";
            mergeLog = mergeLog + "Number of Conflicts: " + gstats.NumConflicts + "\r\n";
            mergeLog = mergeLog + "Number of Failures " + gstats.NumFailures + "\r\n";
            mergeLog = mergeLog + "Number of auto resolved conflicts " + gstats.NumResolvedConflicts + "\r\n";
            if (_loggerDelegate != null)
            {
                _loggerDelegate(mergeLog);
                mergeLog = string.Empty;
            }
            Conflict[] confls = null;
            bool status = true;
            // status stays true when there were no conflicts and turns false only if conflicts
            // remain after both automatic resolution and the dialog.
            if (gstats.NumConflicts > 0)
            {
                status = true;
                confls = destWorkspace.QueryConflicts(new string[] { targetBranchServerPath }, true);
                mergeLog += "Conflics resolving...\r\n";
                // Only content merges and rename-with-edit cases are resolved automatically; other
                // conflicts are left for the dialog.
                destWorkspace.AutoResolveValidConflicts(confls,
                                            AutoResolveOptions.MergingContentConflictsOnly |
                                            AutoResolveOptions.MergingRenameAndEdit |
                                            AutoResolveOptions.NonConflictingRenameAndEdit);
                // Conflicts are queried again after each resolution step, because the earlier
                // array no longer reflects the workspace.
                confls = destWorkspace.QueryConflicts(new string[] { targetBranchServerPath }, true);
                if (confls.Count() > 0)
                {
                    ShowResolveConflictsDlg(destWorkspace);
                    confls =destWorkspace.QueryConflicts(new string[] { targetBranchServerPath }, true);

                }
                if (confls.Count() > 0) status = false;
                foreach (Conflict cnf in confls)
                {
                    mergeLog = mergeLog + cnf.LocalPath + " resolving...\r\n";
                    mergeLog += "result :" + cnf.Resolution + "\r\n";
                }
            }
            // All pending changes of the workspace are taken, including changes from earlier
            // merges or manual edits, which is why they are narrowed below.
            PendingChange[] pendingChanges = destWorkspace.GetPendingChanges();

            List<PendingChange> tempData = pendingChanges.ToList();
            List<PendingChange> trashList = new List<PendingChange>();
            WorkItem wi = null;
            // wi stays null when workItemId is not in wiCollection.
            for (int i = 0; i < wiCollection.Count; i++)
            {
                if (wiCollection[i].Id.ToString() == workItemId)
                {
                    wi = wiCollection[i];
                    break;
                }
            }
            WorkItemCheckinInfo[] checkInInfo = new WorkItemCheckinInfo[1];
            checkInInfo[0] = new WorkItemCheckinInfo(wi, WorkItemCheckinAction.Associate);
            if (status)
            {
                // The id is quoted because that column holds strings.
                DataRow[] dataRows = changeSetDetailsTable.Select("ChangeSetID = '" + changeSetId + "'");
                foreach (PendingChange pc in tempData)
                {
                    bool shouldAdd = false;
                    foreach ( DataRow row in dataRows)
                    {
                        // The details table stores source-branch paths, so the target prefix of
                        // each pending change is mapped back to the source prefix before matching.
                        // For example, "$/P/Dev/a.cs" under target "$/P/Dev" and source "$/P/Main"
                        // becomes "$/P/Main/a.cs". Any pending change that is not exactly an item
                        // of this changeset is left out of the check-in.
                        if (pc.ServerItem.Replace(targetBranchServerPath, sourceBranchServerPath) == row[1].ToString())
                        {
                            shouldAdd = true;
                            break;
                        }
                    }
                    if(!shouldAdd)
                        trashList.Add(pc);
                }
                // Unmatched changes are removed after the scan, so the list is never changed while
                // it is being walked.
                for(int i=0;i<trashList.Count;i++)
                {
                    tempData.Remove(trashList[i]);
                }

                
                pendingChanges = tempData.ToArray();                

                if (pendingChanges != null && pendingChanges.Length > 0)
                {
                    // Outside a bulk run the user is asked for each changeset; declining leaves
                    // the changes pending and clears bulkmergeStarted.
                    if (!bulkmergeStarted)
                    {
                        DialogResult resultt = MessageBox.Show("Do you want to check-in pending changes. Dont worry!!! we fill the descriptions automatically", "Check-in", MessageBoxButtons.YesNo);

                        if (resultt == DialogResult.OK || resultt == DialogResult.Yes)
                        {
                            destWorkspace.CheckIn(pendingChanges, comment, null, checkInInfo, null);
                            ischeckIned = true;
                            mergeLog = mergeLog + version + " Check-in process Done\r\n";
                        }
                        else
                        {
                            mergeLog += "dont forget Check-in\r\n";
                            bulkmergeStarted = false;
                        }
                    }
                    else
                    {
                        // During a bulk run the check-in happens without asking.
                        destWorkspace.CheckIn(pendingChanges, comment, null, checkInInfo, null);
                        ischeckIned = true;
                        mergeLog = mergeLog + version + " Check-in process Done\r\n";
                    }
                }
                else
                {
                    mergeLog = mergeLog + version + "Check-in not done. Pending changes is empty.\r\n";
                }
            }
            else
            {
                // With conflicts left, bulk mode is stopped and each conflict path still open is
                // pushed to the conflicts delegate.
                mergeLog += "Please resolve conflicts and do check-in\r\n";
                bulkmergeStarted = false;
                confls = destWorkspace.QueryConflicts(new string[] { targetBranchServerPath }, true);
                for (int i = 0; i < confls.Length; i++)
                {
                    _conflictsDelegate(confls[i].ServerPath, false);
                }
            }

            // When conflicts remained, pendingChanges was never narrowed, so every pending change
            // of the workspace is reported; after a declined check-in only the changeset's own
            // items are.
            if (_pendingChangesDelegate != null && !ischeckIned && pendingChanges != null && pendingChanges.Length >0)
            {
                for( int i = 0; i < pendingChanges.Length;i++)
                    _pendingChangesDelegate(pendingChanges[i].ServerItem, false, comment , wi.Id.ToString());
            }
                
            if (_loggerDelegate != null)
            {
                _loggerDelegate(mergeLog);
                mergeLog = string.Empty;
            }
            // Kept for OnlyCheckIn: the narrowed list on the conflict-free path, or the full
            // workspace list when conflicts remained.
            waitingChanges = pendingChanges;
            return ischeckIned;
        }


        /// <summary>
        /// Checks in the waiting changes whose server path is listed in files, associated with
        /// workItemId, after a yes/no prompt. Paths must match exactly: with $/P/Dev/a.cs and
        /// $/P/Dev/b.cs waiting and only the first listed, only a.cs is checked in. Returns true
        /// only when the list is not empty and the user agrees.
        /// </summary>
        public bool OnlyCheckIn(string workItemId, string comment, string[] files)
        {
            bool ischeckIned = false;


            PendingChange[] pendingChanges = null;
            // waitingChanges comes from the last MergeChangeSet call, so that call must have run
            // first.
            List<PendingChange> tempData = waitingChanges.ToList();
            List<PendingChange> trashList = new List<PendingChange>();
            for (int i = 0; i < tempData.Count;i++)
            {
                if (!files.Contains(tempData[i].ServerItem))
                    trashList.Add(tempData[i]);
            }

            for (int i = 0; i < trashList.Count; i++)
            {
                tempData.Remove(trashList[i]);
            }

            WorkItem wi = null;
            for (int i = 0; i < wiCollection.Count; i++)
            {
                if (wiCollection[i].Id.ToString() == workItemId)
                {
                    wi = wiCollection[i];
                    break;
                }
            }
            WorkItemCheckinInfo[] checkInInfo = new WorkItemCheckinInfo[1];
            checkInInfo[0] = new WorkItemCheckinInfo(wi, WorkItemCheckinAction.Associate);


            pendingChanges = tempData.ToArray();

            if (pendingChanges != null && pendingChanges.Length > 0)
            {
                DialogResult resultt = MessageBox.Show("Do you want to check-in pending changes.", "Check-in", MessageBoxButtons.YesNo);

                if (resultt == DialogResult.OK || resultt == DialogResult.Yes)
                {
                    destWorkspace.CheckIn(pendingChanges, comment, null, checkInInfo, null);
                    ischeckIned = true;
                    mergeLog = mergeLog + " Check-in process Done\r\n";
                }
            }


            if (_loggerDelegate != null)
            {
                _loggerDelegate(mergeLog);
                mergeLog = string.Empty;
            }
            return ischeckIned;
        }
        /// <summary>
        /// Walks mergeTable in its sorted order, skips rows already marked as merged and merges
        /// each other row with MergeChangeSet, without a get latest. The caller must set
        /// bulkmergeStarted to true; it is checked before each row, so clearing it, by
        /// MergeChangeSet when conflicts remain or from outside, stops the loop before the next
        /// row.
        /// </summary>
        public void StartBulkMerge()
        {
            int i = 0;
            while (i < mergeTable.Rows.Count)
            {
                if (!bulkmergeStarted)
                {
                    if (_loggerDelegate != null)
                    {

                        _loggerDelegate(".......Process Stopped.......");
                    }
                    break;

                }
                else
                {
                    if (mergeTable.Rows[i]["Merged"] != null && mergeTable.Rows[i]["Merged"].ToString() == "True")
                    {
                        i++;
                        continue;
                    }
                    string workItemId = mergeTable.Rows[i][0].ToString();
                    string changeSetId = mergeTable.Rows[i][1].ToString();
                    // Column 2 is the changeset's own comment, which becomes the check-in comment
                    // of the merge.
                    string comment = mergeTable.Rows[i][2].ToString();
                    bool val = MergeChangeSet(workItemId, changeSetId, comment,false);
                    // A row is marked as merged only when a check-in took place, so a later run
                    // retries the rest.
                    if(val) mergeTable.Rows[i]["Merged"] = "True";
                }
                i++;
            }
            // The final message depends only on the flag, so a run stopped on its last row still
            // reports that it was stopped.
            if (_loggerDelegate != null)
            {
                if (bulkmergeStarted)
                    _loggerDelegate(".....................Bulk Merge Process Completed.........................");
                else if (!bulkmergeStarted)
                    _loggerDelegate(".....................Bulk Merge Process Stopped.........................");
            }

            if (bulkmergeStarted)
                MessageBox.Show("Bulk Merge Process Completed.");
            else if (!bulkmergeStarted)
                MessageBox.Show("Bulk Merge Process Stopped.");
        }
    }

}
