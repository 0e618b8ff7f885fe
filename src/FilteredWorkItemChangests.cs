/*
 * Holds one work item's ID, its description and its changesets, kept as untyped objects.
 */
using System.Collections.Generic;

namespace MergerProject
{
    public class FilteredWorkItemChangests
    {
        public string workitemID;
        public string workitemDesc;
        public List<object> changeSetList = new List<object>();
    }
}
