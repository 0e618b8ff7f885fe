using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using MergerProject;
using Microsoft.TeamFoundation.Client;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class MergerTests
{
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
    const string BranchWorkspaces = "<Workspace Name='main'><Folder Server='$/Shop/Main' Local='main' /></Workspace><Workspace Name='dev'><Folder Server='$/Shop/Dev' Local='dev' /></Workspace>";

    static Merger2013 Merger(string links, string extra, string workspaces, out string url)
    {
        string folder = Path.Combine(Path.GetTempPath(), "merger-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "collection.xml"), string.Format(Collection, links, extra, workspaces));
        url = new Uri(Path.Combine(folder, "collection.xml")).AbsoluteUri;
        // Only the first Initialize of the process registers the custom servers; later collections are registered as a machine would have them.
        if (RegisteredTfsConnections.GetProjectCollections().Any())
            RegisteredTfsConnections.RegisterProjectCollection(TfsTeamProjectCollectionFactory.GetTeamProjectCollection(new Uri(url)));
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
        Merger2013 merger = Connect(links, extra);
        merger.DetermineWorkSpaces("Main", "Dev");
        merger.workItemIDs = workItemIds.ToList();
        merger.FillMergeTable();
        return merger;
    }

    static string Local(Merger2013 merger, string path) => File.ReadAllText(Path.Combine(Path.GetDirectoryName(new Uri(merger.tfsUrl).LocalPath), path));

    static string[] Column(DataTable table, int column) => table.Rows.Cast<DataRow>().Select(r => r[column].ToString()).ToArray();

    [Fact]
    public void GetServersListsTheCustomServersBeforeInitializeAndTheRegisteredCollectionsAfter()
    {
        Merger2013 merger = Merger("1", "", "", out string url);
        Assert.Equal(new object[] { url, url }, merger.GetServers().Rows.Cast<DataRow>().Single().ItemArray);
        merger.Initialize(url, "Shop");
        Assert.Contains(merger.GetServers().Rows.Cast<DataRow>(), r => r[0].Equals("Coll") && r[1].Equals(url));
    }

    [Fact]
    public void InitializePicksTheCollectionByItsAddressAndFallsBackToTheFirstProject()
    {
        Connect();
        Merger2013 merger = Merger("1", "<Project Name='Other' />", "", out string url);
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
        Merger2013 merger = Prepare("1 3 4", @"
<Changeset Id='3' Owner='Ann' Date='2014-03-07T10:11:12' Comment='Fix b'><Change Path='$/Shop/Main/a.txt' Type='Edit'>a&#10;B&#10;c</Change></Changeset>
<Changeset Id='4' Owner='Ann' Date='2014-03-08T10:00:00' Comment='Tools'><Change Path='$/Tools/x.txt' Type='Add'>x</Change></Changeset>", "100", "x");
        Assert.Equal("a\nB\nc", Local(merger, "main/a.txt"));
        Assert.Equal("a\nb\nc", Local(merger, "dev/a.txt"));
        Assert.Equal(new object[] { "100", "3", "Fix b", "07.03.2014 10:11:12", "Ann", "False" }, merger.mergeTable.Rows.Cast<DataRow>().Single().ItemArray);
        Assert.Equal(new object[] { "3", "$/Shop/Main/a.txt", "Edit" }, merger.changeSetDetailsTable.Rows.Cast<DataRow>().Single().ItemArray);
    }
}
