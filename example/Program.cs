// Does what a caller of Merger2013 does, in the order the class requires, on the collection file
// named on the command line, and prints each table.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using MergerProject;

static class Program
{
    static void Main(string[] args)
    {
        // Needs six arguments at least: the collection file, project, source branch, target branch
        // and user, then one or more work item IDs taken from index 5 onward.
        if (args.Length < 6)
        {
            Console.WriteLine("Example.exe COLLECTION.xml PROJECT SOURCE-BRANCH TARGET-BRANCH USER WORKITEMID...");
            return;
        }
        var pendingFiles = new List<string>();
        var conflicts = new List<string>();
        string workItemId = null, comment = null;
        Merger2013._loggerDelegate = text => Console.WriteLine(text);
        // Keeps every pending file but only the comment and work item ID of the latest report,
        // which the check-in at the end uses; the clear flag is ignored here.
        Merger2013._pendingChangesDelegate = (text, clear, changeComment, changeWorkItemId) =>
        {
            Console.WriteLine("Pending: " + text);
            pendingFiles.Add(text);
            comment = changeComment;
            workItemId = changeWorkItemId;
        };
        // A call with clear set empties the list, which is how the check-in below learns that the
        // conflicts were resolved.
        Merger2013._conflictsDelegate = (text, clear) =>
        {
            if (clear)
                conflicts.Clear();
            else
            {
                Console.WriteLine("Conflict: " + text);
                conflicts.Add(text);
            }
        };

        string url = new Uri(Path.GetFullPath(args[0])).AbsoluteUri;
        IMerger merger = new Merger2013 { myCustomServerList = new TFSServerList { serverList = new List<TFSServer> { new TFSServer { TfsUrl = url } } } };
        Print("Servers", merger.GetServers());
        merger.Initialize(url, args[1]);
        Console.WriteLine("Signed in as " + merger.getUserName());
        Print("Projects", merger.getProjectsDataTable());
        Print("Branches", merger.getBranchListTable());
        Print("Users", merger.getAllUsersTable());
        merger.selectedUser = args[4];
        Print("Work items of " + args[4], merger.getUserWorkItemListTable());
        merger.DetermineWorkSpaces(args[2], args[3]);
        merger.workItemIDs = args.Skip(5).ToList();
        merger.FillMergeTable();
        Print("Changesets to merge", merger.mergeTable);
        Print("Their changes", merger.changeSetDetailsTable);

        // The first changeset is merged alone with GetLatest true, passing columns 0 to 2 as work
        // item ID, changeset ID and comment, before the bulk merge runs over the table.
        if (merger.mergeTable.Rows.Count > 0)
        {
            DataRow first = merger.mergeTable.Rows[0];
            if (merger.MergeChangeSet(first[0].ToString(), first[1].ToString(), first[2].ToString(), true))
                first["Merged"] = "True";
        }
        merger.bulkmergeStarted = true;
        merger.StartBulkMerge();
        Print("Changesets after the merge", merger.mergeTable);
        if (conflicts.Count > 0)
        {
            merger.ShowResolveConflictsDlg();
            // Checks in only if the dialog left no conflicts reported, using the pending files the
            // handler gathered.
            if (conflicts.Count == 0)
                merger.OnlyCheckIn(workItemId, comment, pendingFiles.ToArray());
        }
    }

    static void Print(string title, DataTable table)
    {
        Console.WriteLine("== " + title);
        foreach (DataRow row in table.Rows)
            Console.WriteLine("   " + string.Join(" | ", row.ItemArray));
    }
}
