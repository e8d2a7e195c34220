/*
 * Exposes panel web actions that forward to the running SRCDS app: recording a demo, kicking or
 * banning a connected player, and reading or editing the map cycle. Every map-cycle edit loads a
 * fresh list from the app, changes it in memory and writes the whole list back with SaveMapCycle.
 * Each call is therefore a full read-modify-write, and nothing is kept between calls.
 */
using ModuleShared;
using System.Collections.Generic;
using System.Linq;

namespace srcdsModule
{
    public class WebMethods : WebMethodsBase
    {
        private readonly IRunningTasksManager taskMgr;
        private readonly ILogger log;
        private readonly SRCDSApp app;

        public WebMethods(IRunningTasksManager taskMgr, ILogger log, SRCDSApp app)
        {
            this.taskMgr = taskMgr;
            this.log = log;
            this.app = app;
        }

        [JSONMethod]
        public ActionResult RecordDemo(string Name)
        {
            return app.RecordDemo(Name);
        }

        [JSONMethod]
#nullable disable
        [UserAction("Ban player")]
        public void BanUserByID(string ID)
        {
            // Looks up the player by panel user ID and sends the server a ban command built from
            // that player's session ID. An unknown ID does nothing.
            var user = app.Users.FirstOrDefault(u => u.Id == ID);
            if (user == null)
                return;
            app.WriteLine("banid 0 " + user.SessionID);
        }
#nullable restore

        [JSONMethod]
#nullable disable
        [UserAction("Kick player")]
        public void KickUserByID(string ID)
        {
            // Same lookup as the ban action, but sends kickid with the session ID. An unknown ID
            // is ignored.
            var user = app.Users.FirstOrDefault(u => u.Id == ID);
            if (user == null)
                return;
            app.WriteLine("kickid " + user.SessionID);
        }
#nullable restore

        [JSONMethod]
        public List<string> GetMapCycle()
        {
            return app.GetMapCycle();
        }

        [JSONMethod]
        public void ReplaceMapList(string[] MapList)
        {
            // Existing entries are discarded, so the saved cycle is exactly MapList in the order
            // given.
            List<string> maps = app.GetMapCycle();
            maps.Clear();
            maps.AddRange(MapList);
            app.SaveMapCycle(maps);
        }

        [JSONMethod]
        public void MoveMapEntry(int Index, int NewIndex)
        {
            List<string> maps = app.GetMapCycle();
            // NewIndex counts positions after removal. With [a,b,c], moving 0 to 2 gives [b,c] and
            // then [b,c,a]. An index out of range throws before anything is saved.
            string map = maps[Index];
            maps.RemoveAt(Index);
            maps.Insert(NewIndex, map);
            app.SaveMapCycle(maps);
        }

        [JSONMethod]
        public void InsertMapEntry(string MapName)
        {
            List<string> maps = app.GetMapCycle();
            // The new map is appended at the end, with no duplicate check.
            maps.Add(MapName);
            app.SaveMapCycle(maps);
        }
        
        [JSONMethod]
        public void RemoveMapEntry(int Index)
        {
            List<string> maps = app.GetMapCycle();
            // An out-of-range index throws ArgumentOutOfRangeException here, before SaveMapCycle
            // runs, so the stored cycle is left unchanged.
            maps.RemoveAt(Index);
            app.SaveMapCycle(maps);
        }
    }
}
