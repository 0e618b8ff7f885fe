/*
 * Declares the operations a caller drives to merge work from one branch to another. It covers
 * connecting to a collection, listing servers, projects, branches, users and a user's work items
 * as DataTables, and filling the merge tables for chosen work items. It also covers merging single
 * changesets or the whole table, handling conflicts and checking in. Its settable properties carry
 * state between calls, such as the chosen user and work item IDs. GetWorkItemListFromWorkItemIds
 * returns an untyped object, which matches the parameter type of getWorkItemsChangeSetList.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace MergerProject
{
    public interface IMerger
    {
        string tfsUrl { get; set; }
        DataTable mergeTable { get; set; }
        TFSServerList myCustomServerList { get; set; }
        DataTable changeSetDetailsTable { get; set; }
        bool bulkmergeStarted { get; set; }
        string selectedUser { get; set; }
        string selectedProjectName { get; set; }
        DataTable branchTable { get; set; }
        List<string> workItemIDs { get; set; }

        DataTable GetServers();
        void Initialize(string url, string defaultProjectName);
        string getUserName();
        Object GetWorkItemListFromWorkItemIds(List<string> workItemIDList);
        List<FilteredWorkItemChangests> getWorkItemsChangeSetList(Object _workItemCollection);
        void FillMergeTable();
        DataTable GetMergeChangeSetTable();
        DataTable GetMergeChangeSetDetailTable();
        void ShowResolveConflictsDlg(object wrkspc);
        void ShowResolveConflictsDlg();
        DataTable getAllUsersTable();
        DataTable getUserWorkItemListTable();
        DataTable getProjectsDataTable();
        DataTable getBranchListTable();
        void DetermineWorkSpaces(string sourceBranch, string destBranch);
        bool MergeChangeSet(string workItemId, string changeSetId, string comment, bool GetLatest);
        bool OnlyCheckIn(string workItemId, string comment, string[] files);
        void StartBulkMerge();
    }
}
