/*
 * Extension methods on sequences of timeline objects that move objects into and out of groups. Two
 * extra ID fields carry membership across operations. CacheGroupReferences records each object's
 * current group ID in tmpTimelineObjectGroupID, so that RemapGroupsAfterUndo can find or recreate
 * that group later. ProcessSplitGroup stores the old group ID in exTimelineObjectGroupID, the
 * field that ReGroupOrphanedTimelimeObjects collects into new groups. The remaining methods add
 * selected objects to a group or remove them from theirs.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BeldaRex
{
    public static class ZuTimelineObjectController
    {
        /// <summary>
        /// only for use while loading project 
        /// </summary>
        internal static void ReGroupOrphanedTimelimeObjects(this IEnumerable<ZuTimelineObject> list, ref Dictionary<Guid, ZuTimelineObject.ZuTimelineObjectGroup> newGroups)
        {
            foreach(var obj in list)
            {
                // Objects with an empty ex ID are skipped; a group is created the first time an ID
                // is seen, so all objects sharing an ex ID end up in the same group.
                if(obj.exTimelineObjectGroupID != Guid.Empty)
                {
                    if (!newGroups.ContainsKey(obj.exTimelineObjectGroupID))
                    {
                        newGroups.Add(obj.exTimelineObjectGroupID, new ZuTimelineObject.ZuTimelineObjectGroup());
                    }
                    newGroups[obj.exTimelineObjectGroupID].Add(obj);
                }
            }
        }

        internal static void CacheGroupReferences(this IEnumerable<ZuTimelineObject> list, ref List<ZuTimelineObject.ZuTimelineObjectGroup> groupsList, bool removeFromGroups)
        {
            foreach(var obj in list)
            {
                if (obj.TimelineObjectGroupID != Guid.Empty)
                {
                    // If no group in groupsList has the object's ID, the object keeps whatever tmp
                    // ID it already had.
                    var tmpGrp = groupsList.FirstOrDefault(s => s.ID == obj.TimelineObjectGroupID);
                    if (tmpGrp != null)
                    {
                        obj.tmpTimelineObjectGroupID = tmpGrp.ID;
                        // With removeFromGroups the object leaves its group, but its ID has
                        // already been recorded, so RemapGroupsAfterUndo can put it back.
                        if (removeFromGroups)
                            tmpGrp.Remove(obj);
                    }
                }
            }
        }

        //after user performs an undo we need to recreate / get the group and add the sounds back to the group
        internal static void RemapGroupsAfterUndo(this IEnumerable<ZuTimelineObject> list, ref List<ZuTimelineObject.ZuTimelineObjectGroup> groupsList)
        {
            foreach (var obj in list)
            {
                if (obj.tmpTimelineObjectGroupID != Guid.Empty)  //its a member of a group
                {
                    var tmpGrp = groupsList.FirstOrDefault(s => s.ID == obj.tmpTimelineObjectGroupID);
                    
                    // A missing group is recreated with the cached ID and appended to groupsList,
                    // so later objects with the same ID join that group instead of creating
                    // another.
                    if (tmpGrp == null)  //no group create one
                    {
                        tmpGrp = new ZuTimelineObject.ZuTimelineObjectGroup(obj.tmpTimelineObjectGroupID);
                        groupsList.Add(tmpGrp);
                    }
                    //add sound to group
                    tmpGrp.Add(obj);
                }
            }
        }



        internal static void AddSelectedItemsToGroup(this IEnumerable<ZuTimelineObject> list, ref ZuTimelineObject.ZuTimelineObjectGroup group)
        {
            foreach (var obj in list)
            {
                // Unselected objects keep their current group membership.
                if (obj.Selected)
                {
                    group.Add(obj);
                }
            }
        }

        internal static void UnGroupSelectedItems(this IEnumerable<ZuTimelineObject> list)
        {
            foreach (var obj in list)
            {
                if (obj.Selected)
                {
                    obj.RemoveFromGroup();
                }
            }
        }





        internal static List<Guid> tmpProcessedGroups = new List<Guid>();

        internal static void ProcessSplitGroup(this IEnumerable<ZuTimelineObject> list, ref List<ZuTimelineObject.ZuTimelineObjectGroup> splitGroups, int frmIdx)
        {
            foreach (var obj in list)
            {
                // Only objects starting strictly after frmIdx leave their group: with frmIdx 100,
                // an object at frame 100 stays and one at frame 101 is removed.
                if (obj.StartFrameIndex > frmIdx)
                {
                    foreach (var grp in splitGroups)
                    {
                        if (grp.ID == obj.TimelineObjectGroupID)
                        {
                            // The old ID is saved before removal so the object can later be
                            // regrouped by it.
                            obj.exTimelineObjectGroupID = obj.TimelineObjectGroupID;
                            grp.Remove(obj);
                        }
                    }
                }
            }
        }

    }




}
