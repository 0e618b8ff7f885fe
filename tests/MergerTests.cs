/*
 * Tests the merge helper against a file-based collection: each test writes a collection.xml into a
 * fresh temp folder, connects to it, and drives the helper the way its window would. The steps run
 * in a fixed order: Initialize, then DetermineWorkSpaces, then the work item ids and
 * FillMergeTable, and only then merging. Message boxes raised during a call are answered from a
 * queue by a timer. Output sent to the logger, pending-change and conflict delegates is captured
 * in lists so the tests can assert on it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using MergerProject;
using Microsoft.TeamFoundation.Client;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class MergerTests
{
    /// <summary>
    /// Template for string.Format: {0} fills the Links of work item 100, {1} adds extra elements
    /// such as changesets or work items, and {2} adds workspaces. The deleted Old branch and the
    /// ShopTools branch are here so branch listing can be shown to skip them, and changeset 2
    /// branches Main's a.txt into Dev.
    /// </summary>
    const string Collection = @"<Collection Name='Coll'>
<Project Name='Shop' /><Project Name='Tools' />
<Identity Account='CORP\dev1' Name='Dev One' Type='WindowsUser' />
<Identity Account='CORP\ann' Name='Ann' Type='WindowsUser' />
<Identity Account='[Shop]\Contributors' Name='Contributors' Type='ApplicationGroup' />
<Branch Path='$/Shop/Main' /><Branch Path='$/Shop/Dev' /><Branch Path='$/Shop/Old' Deleted='true' /><Branch Path='$/ShopTools/Main' />
<Changeset Id='1' Owner='Dev One' Date='2014-03-05T14:07:09' Comment='Add a'><Change Path='$/Shop/Main/a.txt' Type='Add'>a&#10;b&#10;c</Change></Changeset>
<Changeset Id='2' Owner='Dev One' Date='2014-03-06T09:00:00' Comment='Branch'><Change Path='$/Shop/Dev/a.txt' Type='Add' Source='$/Shop/Main/a.txt' SourceChangeset='1'>a&#10;b&#10;c</Change></Changeset>
<WorkItem Id='100' WorkItemType='Bug' Title='Login fails' State='Active' TeamProject='Shop' ChangedBy='Dev One' Links='{0}' />
{1}{2}</Collection>";
    /// <summary>
    /// Local folders are relative to the folder holding collection.xml, which is where the Local
    /// helper reads from.
    /// </summary>
    const string BranchWorkspaces = "<Workspace Name='main'><Folder Server='$/Shop/Main' Local='main' /></Workspace><Workspace Name='dev'><Folder Server='$/Shop/Dev' Local='dev' /></Workspace>";

    /// <summary>
    /// xUnit builds a new instance per test, so these captures start empty in each test; the
    /// delegates below close over them.
    /// </summary>
    readonly StringBuilder log = new StringBuilder();
    readonly List<string> pending = new List<string>(), conflicts = new List<string>();

    public MergerTests()
    {
        Merger2013._loggerDelegate = text => log.Append(text);
        Merger2013._pendingChangesDelegate = (text, clear, comment, workItemId) => pending.Add(text + " " + workItemId);
        // A call with clear set empties the list, so after the conflict dialog resolves everything
        // the list is empty again.
        Merger2013._conflictsDelegate = (text, clear) => { if (clear) conflicts.Clear(); else conflicts.Add(text); };
    }

    // Answers each message box that opens during the call, as a person would, and returns their captions.
    static List<string> Answer(Action call, params DialogResult[] answers)
    {
        var queue = new Queue<DialogResult>(answers);
        var captions = new List<string>();
        using (var timer = new Timer { Interval = 50 })
        {
            // A forms timer ticks only while a message loop runs, which a modal dialog's own loop
            // provides, so the tick handler can reach the dialog while call() is still blocked.
            timer.Tick += (sender, e) =>
            {
                // Forms are copied to an array first because setting a result closes the form and
                // changes OpenForms while it is being walked.
                foreach (Form form in Application.OpenForms.Cast<Form>().ToArray())
                    if (form.Modal && form.DialogResult == DialogResult.None)
                    {
                        captions.Add(form.Text);
                        // Setting the result closes the modal form. Once the queue is empty,
                        // further dialogs get Cancel, so an unexpected dialog cannot hang the
                        // test.
                        form.DialogResult = queue.Count > 0 ? queue.Dequeue() : DialogResult.Cancel;
                    }
            };
            timer.Start();
            call();
        }
        return captions;
    }

    static Merger2013 Merger(string links, string extra, string workspaces, out string url)
    {
        // A unique folder per call keeps each test's collection and local files apart.
        string folder = Path.Combine(Path.GetTempPath(), "merger-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "collection.xml"), string.Format(Collection, links, extra, workspaces));
        url = new Uri(Path.Combine(folder, "collection.xml")).AbsoluteUri;
        // Only the first Initialize of the process registers the custom servers; later collections are registered as a machine would have them.
        if (RegisteredTfsConnections.GetProjectCollections().Any())
            RegisteredTfsConnections.RegisterProjectCollection(TfsTeamProjectCollectionFactory.GetTeamProjectCollection(new Uri(url)));
        // The custom server list holds just this collection's address, which GetServers reports
        // before Initialize.
        return new Merger2013 { myCustomServerList = new TFSServerList { serverList = new List<TFSServer> { new TFSServer { TfsUrl = url } } } };
    }

    static Merger2013 Connect(string links = "1", string extra = "", string workspaces = BranchWorkspaces)
    {
        Merger2013 merger = Merger(links, extra, workspaces, out string url);
        merger.Initialize(url, "Shop");
        return merger;
    }

    static Merger2013 Prepare(string links, string extra, params string[] workItemIds)
    {
        // The order matters: workspaces must be resolved and the work item ids set before
        // FillMergeTable builds the table from them.
        Merger2013 merger = Connect(links, extra);
        merger.DetermineWorkSpaces("Main", "Dev");
        merger.workItemIDs = workItemIds.ToList();
        merger.FillMergeTable();
        return merger;
    }

    /// <summary>
    /// Resolves the path against the folder of the collection file, found from the merger's file
    /// address.
    /// </summary>
    static string Local(Merger2013 merger, string path) => File.ReadAllText(Path.Combine(Path.GetDirectoryName(new Uri(merger.tfsUrl).LocalPath), path));

    /// <summary>
    /// Each cell is turned to text, so an int column such as the changeset id compares as, for
    /// example, "5".
    /// </summary>
    static string[] Column(DataTable table, int column) => table.Rows.Cast<DataRow>().Select(r => r[column].ToString()).ToArray();

    [Fact]
    public void GetServersListsTheCustomServersBeforeInitializeAndTheRegisteredCollectionsAfter()
    {
        Merger2013 merger = Merger("1", "", "", out string url);
        // Before Initialize there is one row, with the address in both columns.
        Assert.Equal(new object[] { url, url }, merger.GetServers().Rows.Cast<DataRow>().Single().ItemArray);
        merger.Initialize(url, "Shop");
        Assert.Contains(merger.GetServers().Rows.Cast<DataRow>(), r => r[0].Equals("Coll") && r[1].Equals(url));
    }

    [Fact]
    public void InitializePicksTheCollectionByItsAddressAndFallsBackToTheFirstProject()
    {
        // Connecting once first makes sure a collection is already registered, so the second
        // collection gets registered as the note in Merger describes.
        Connect();
        Merger2013 merger = Merger("1", "<Project Name='Other' />", "", out string url);
        // Only the address path is given and the project name is unknown; the test expects the
        // full address back and the first project, Shop.
        merger.Initialize(new Uri(url).AbsolutePath, "Unknown");
        Assert.Equal(url, merger.tfsUrl);
        Assert.Equal("Shop", merger.selectedProjectName);
        Assert.Equal(Environment.UserName, merger.getUserName());
    }

    [Fact]
    public void GetProjectsDataTableListsTheProjects()
    {
        Assert.Equal(new[] { "Shop", "Tools" }, Column(Connect().getProjectsDataTable(), 0));
    }

    [Fact]
    public void GetBranchListTableLeavesOutDeletedBranchesAndOtherProjects()
    {
        Assert.Equal(new[] { "Main", "Dev" }, Column(Connect().getBranchListTable(), 0));
    }

    [Fact]
    public void GetAllUsersTableListsWindowsUsersByDisplayName()
    {
        DataTable users = Connect().getAllUsersTable();
        // Sorted by display name, Ann comes before Dev One, and the Contributors application group
        // is left out.
        Assert.Equal(new[] { @"CORP\ann", @"CORP\dev1" }, Column(users, 0));
        Assert.Equal(new[] { "Ann", "Dev One" }, Column(users, 1));
    }

    [Fact]
    public void GetUserWorkItemListTableKeepsTheUsersOpenItemsNewestFirst()
    {
        Merger2013 merger = Connect(extra: @"
<WorkItem Id='101' WorkItemType='Bug' Title='Closed' State='15-Production (Closed)' TeamProject='Shop' ChangedBy='Dev One' />
<WorkItem Id='102' WorkItemType='Bug' Title='Hers' State='Active' TeamProject='Shop' ChangedBy='Ann' AssignedTo='Dev One' />
<WorkItem Id='103' WorkItemType='Task' Title='Logout fails' State='Active' TeamProject='Shop' ChangedBy='Dev One' />
<WorkItem Id='104' WorkItemType='Task' Title='Tool' State='Active' TeamProject='Tools' ChangedBy='Dev One' />");
        merger.selectedUser = "Dev One";
        // The test expects 101 (closed), 102 (changed by Ann though assigned to Dev One) and 104
        // (project Tools) to be left out, and 103 to come before 100. Column 1 holds "id=>title".
        Assert.Equal(new[] { "103=>Logout fails", "100=>Login fails" }, Column(merger.getUserWorkItemListTable(), 1));
    }

    [Fact]
    public void DetermineWorkSpacesFindsTheBranchOrProjectRootWorkspaces()
    {
        Merger2013 merger = Connect();
        merger.DetermineWorkSpaces("Main", "Dev");
        Assert.Equal("$/Shop/Main", merger.sourceWorkspace.Folders.Single().ServerItem);
        Assert.Equal("$/Shop/Dev", merger.destWorkspace.Folders.Single().ServerItem);
        Assert.Equal("$/Shop/Main", merger.sourceBranchServerPath);
        Assert.Equal("$/Shop/Dev", merger.targetBranchServerPath);

        merger = Connect(workspaces: "<Workspace Name='all'><Folder Server='$/Shop' Local='all' /></Workspace>");
        merger.DetermineWorkSpaces("Main", "Dev");
        Assert.Equal("$/Shop", merger.sourceWorkspace.Folders.Single().ServerItem);
        Assert.Same(merger.sourceWorkspace, merger.destWorkspace);
    }

    [Fact]
    public void FillMergeTableListsTheUnmergedChangesetsOfTheSourceBranch()
    {
        // Work item 100 links changesets 1, 3 and 4 plus a build. Changeset 1 is already in Dev
        // through changeset 2, and 4 touches only Tools, so changeset 3 is the single row
        // expected, and the id "x" adds no row.
        Merger2013 merger = Prepare("1 3 4 vstfs:///Build/Build/7", @"
<Changeset Id='3' Owner='Ann' Date='2014-03-07T10:11:12' Comment='Fix b'><Change Path='$/Shop/Main/a.txt' Type='Edit'>a&#10;B&#10;c</Change></Changeset>
<Changeset Id='4' Owner='Ann' Date='2014-03-08T10:00:00' Comment='Tools'><Change Path='$/Tools/x.txt' Type='Add'>x</Change></Changeset>", "100", "x");
        Assert.Equal("a\nB\nc", Local(merger, "main/a.txt"));
        Assert.Equal("a\nb\nc", Local(merger, "dev/a.txt"));
        // The row holds work item, changeset id as an int, comment, date as day.month.year with
        // time, owner, and a merged flag that is still "False".
        Assert.Equal(new object[] { "100", 3, "Fix b", "07.03.2014 10:11:12", "Ann", "False" }, merger.mergeTable.Rows.Cast<DataRow>().Single().ItemArray);
        Assert.Equal(new object[] { "3", "$/Shop/Main/a.txt", "Edit" }, merger.changeSetDetailsTable.Rows.Cast<DataRow>().Single().ItemArray);
    }

    const string FixB = "<Changeset Id='3' Owner='Ann' Date='2014-03-07T10:00:00' Comment='Fix b'><Change Path='$/Shop/Main/a.txt' Type='Edit'>a&#10;B&#10;c</Change></Changeset>";

    [Fact]
    public void MergeChangeSetChecksInThatChangesetsFilesWhenTheUserSaysYes()
    {
        Merger2013 merger = Prepare("3 5", FixB + "<Changeset Id='5' Owner='Ann' Date='2014-03-08T10:00:00' Comment='Add b'><Change Path='$/Shop/Main/b.txt' Type='Add'>x</Change></Changeset>", "100");
        merger.selectedUser = "Ann";
        merger.getUserWorkItemListTable();
        // Answering No to the check-in leaves b.txt pending; the pending delegate receives the
        // server path followed by the work item id.
        Assert.Equal(new[] { "Check-in" }, Answer(() => Assert.False(merger.MergeChangeSet("100", "5", "Add b", true)), DialogResult.No));
        Assert.Equal(new[] { "$/Shop/Dev/b.txt 100" }, pending);

        Assert.Equal(new[] { "Check-in" }, Answer(() => Assert.True(merger.MergeChangeSet("100", "3", "Fix b", true)), DialogResult.Yes));
        Assert.Equal("a\nB\nc", Local(merger, "dev/a.txt"));
        // Each line of the log message ends with \r\n.
        Assert.Contains("C3 merging...\r\nNumber of Files: 1\r\nNumber of Conflicts: 0\r\n", log.ToString());
        // Only changeset 3's file is checked in, and b.txt from the declined merge stays pending.
        Assert.Equal(new[] { "$/Shop/Dev/b.txt" }, merger.destWorkspace.GetPendingChanges().Select(p => p.ServerItem));
        // Changesets 1, 2, 3 and 5 exist, so the check-in creates 6, and work item 100's newest
        // link points at it.
        Assert.Equal("vstfs:///VersionControl/Changeset/6", merger.wiCollection.Single().Links.Last().LinkedArtifactUri);
        merger.FillMergeTable();
        Assert.Equal(new[] { "5" }, Column(merger.mergeTable, 1));
    }

    [Fact]
    public void ConflictsAreAutoResolvedLineByLineElseLeftToTheDialog()
    {
        Merger2013 merger = Prepare("4 5", @"
<Changeset Id='3' Owner='Ann' Date='2014-03-07T10:00:00' Comment='Dev'><Change Path='$/Shop/Dev/a.txt' Type='Edit'>A&#10;b&#10;z</Change></Changeset>
<Changeset Id='4' Owner='Ann' Date='2014-03-08T10:00:00' Comment='Fix b'><Change Path='$/Shop/Main/a.txt' Type='Edit'>a&#10;B&#10;c</Change></Changeset>
<Changeset Id='5' Owner='Ann' Date='2014-03-09T10:00:00' Comment='Fix c'><Change Path='$/Shop/Main/a.txt' Type='Edit'>a&#10;B&#10;C</Change></Changeset>", "100");
        Assert.Equal(new[] { "Check-in" }, Answer(() => Assert.True(merger.MergeChangeSet("100", "4", "Fix b", true)), DialogResult.Yes));
        Assert.Equal("A\nB\nz", Local(merger, "dev/a.txt"));

        Assert.Equal(new[] { "Resolve conflicts" }, Answer(() => Assert.False(merger.MergeChangeSet("100", "5", "Fix c", true)), DialogResult.Cancel));
        Assert.Equal(new[] { "$/Shop/Dev/a.txt" }, conflicts);

        Assert.Equal(new[] { "Resolve conflicts" }, Answer(merger.ShowResolveConflictsDlg, DialogResult.Yes));
        Assert.Empty(conflicts);
        // Resolving through the dialog takes Main's content and clears the conflict list.
        Assert.Equal("a\nB\nC", Local(merger, "dev/a.txt"));
    }

    [Fact]
    public void OnlyCheckInChecksInTheNamedFilesOfTheLastMerge()
    {
        Merger2013 merger = Prepare("3", "<Changeset Id='3' Owner='Ann' Date='2014-03-07T10:00:00' Comment='Two'><Change Path='$/Shop/Main/a.txt' Type='Edit'>a</Change><Change Path='$/Shop/Main/b.txt' Type='Add'>b</Change></Changeset>", "100");
        // Declining the check-in leaves both a.txt and b.txt of changeset 3 pending in Dev.
        Answer(() => merger.MergeChangeSet("100", "3", "Two", true), DialogResult.No);
        Assert.Equal(new[] { "Check-in" }, Answer(() => Assert.True(merger.OnlyCheckIn("100", "Two", new[] { "$/Shop/Dev/a.txt" })), DialogResult.Yes));
        Assert.Equal(new[] { "$/Shop/Dev/b.txt" }, merger.destWorkspace.GetPendingChanges().Select(p => p.ServerItem));
    }

    [Fact]
    public void StartBulkMergeMergesUnmarkedRowsInOrderAndStopsAtAConflict()
    {
        // Changeset 50 adds d.txt in Dev, so merging 101, which adds d.txt in Main, conflicts; 99
        // and 100 only edit a.txt and 102 adds e.txt.
        Merger2013 merger = Prepare("99 100 101 102", @"
<Changeset Id='50' Owner='Ann' Date='2014-03-07T10:00:00' Comment='Dev'><Change Path='$/Shop/Dev/d.txt' Type='Add'>dev</Change></Changeset>
<Changeset Id='99' Owner='Ann' Date='2014-03-08T10:00:00' Comment='Fix b'><Change Path='$/Shop/Main/a.txt' Type='Edit'>a&#10;B&#10;c</Change></Changeset>
<Changeset Id='100' Owner='Ann' Date='2014-03-09T10:00:00' Comment='Fix b again'><Change Path='$/Shop/Main/a.txt' Type='Edit'>a&#10;BB&#10;c</Change></Changeset>
<Changeset Id='101' Owner='Ann' Date='2014-03-10T10:00:00' Comment='Add d'><Change Path='$/Shop/Main/d.txt' Type='Add'>main</Change></Changeset>
<Changeset Id='102' Owner='Ann' Date='2014-03-11T10:00:00' Comment='Add e'><Change Path='$/Shop/Main/e.txt' Type='Add'>e</Change></Changeset>", "100");
        merger.bulkmergeStarted = true;
        // The first run merges 99 and 100, marks them, and stops at 101 after the conflict dialog
        // is cancelled; a second box with an empty caption is answered OK.
        Assert.Equal(new[] { "Resolve conflicts", "" }, Answer(merger.StartBulkMerge, DialogResult.Cancel, DialogResult.OK));
        Assert.Equal(new[] { "True", "True", "False", "False" }, Column(merger.mergeTable, 5));
        Assert.Equal("a\nBB\nc", Local(merger, "dev/a.txt"));
        Assert.Equal(new[] { "$/Shop/Dev/d.txt" }, conflicts);

        log.Clear();
        // The flag is set again before the second run rather than relied on from the first.
        merger.bulkmergeStarted = true;
        Assert.Equal(new[] { "Resolve conflicts", "" }, Answer(merger.StartBulkMerge, DialogResult.No, DialogResult.OK));
        Assert.Equal(new[] { "True", "True", "True", "True" }, Column(merger.mergeTable, 5));
        // Rows already marked are skipped, so 99 is not merged again, while 101 is passed after No
        // and 102 is merged.
        Assert.DoesNotContain("C99 merging", log.ToString());
        Assert.Equal("e", Local(merger, "dev/e.txt"));
    }
}
