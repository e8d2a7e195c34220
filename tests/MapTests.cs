// The map dropdown and the map cycle, through the host example.
namespace srcdsModule.Tests
{
    public class MapTests
    {
        private static void Touch(string folder, params string[] files)
        {
            Directory.CreateDirectory(folder);
            foreach (string file in files)
                File.WriteAllText(Path.Combine(folder, file), "");
        }

        [Fact]
        public void ListMap_FindsMapsGraphsAndWorkshopMaps()
        {
            using var instance = new Instance();
            instance.Load();
            string maps = Path.Combine(instance.SteamCmdPath, "232250", "tf", "maps");
            Touch(maps, "cp_well.bsp", "ctf_2fort.bsp.bz2", "readme.txt");
            Touch(Path.Combine(maps, "graphs"), "cp_well.ain", "pl_goldrush.ain");
            string workshop = Path.Combine(instance.SteamCmdPath, "232250", "steamapps", "workshop", "content", "440", "12345");
            Touch(workshop, "koth_lakeside.bsp");
            Touch(Path.Combine(workshop, "nested"), "deeper.bsp");

            Assert.Equal(["cp_well", "ctf_2fort", "koth_lakeside", "pl_goldrush"], instance.Run("list Map").Order());
        }

        [Fact]
        public void ListMap_IsEmptyForAServerWithNoGameNameOrNoServer()
        {
            using var instance = new Instance(new() { ["ServerType"] = "Valheim Dedicated Server" });
            instance.Load();
            Touch(Path.Combine(instance.SteamCmdPath, "896660", "maps"), "cp_well.bsp");

            Assert.Empty(instance.Run("list Map"));
            instance.Run("set ServerType No Such Server");
            Assert.Empty(instance.Run("list Map"));
        }

        [Fact]
        public void MapCycle_EditsReadAndWriteMapcycleTxt()
        {
            using var instance = new Instance();
            instance.Load();
            string cfg = Path.Combine(instance.SteamCmdPath, "232250", "tf", "cfg");
            Directory.CreateDirectory(cfg);
            File.WriteAllLines(Path.Combine(cfg, "mapcycle.txt"), ["// comment", "", "cp_well"]);

            instance.Run("InsertMapEntry ctf_2fort");
            instance.Run("InsertMapEntry pl_goldrush");
            Assert.Equal(["cp_well", "ctf_2fort", "pl_goldrush"], instance.Run("GetMapCycle"));
            instance.Run("MoveMapEntry 0 2");
            Assert.Equal(["ctf_2fort", "pl_goldrush", "cp_well"], instance.Run("GetMapCycle"));
            instance.Run("RemoveMapEntry 1");
            Assert.Equal(["ctf_2fort", "cp_well"], instance.Run("GetMapCycle"));
            instance.Run("ReplaceMapList koth_viaduct cp_dustbowl");
            Assert.Equal(["//DO NOT EDIT WHILE AMP IS RUNNING", "koth_viaduct", "cp_dustbowl"], File.ReadAllLines(Path.Combine(cfg, "mapcycle.txt")));
        }

        [Theory]
        [InlineData("RemoveMapEntry 2")]
        [InlineData("MoveMapEntry 5 0")]
        [InlineData("MoveMapEntry 0 5")]
        public void MapCycle_ABadIndexChangesNothing(string command)
        {
            using var instance = new Instance();
            instance.Load();
            string file = Path.Combine(instance.SteamCmdPath, "232250", "tf", "cfg", "mapcycle.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            instance.Run("ReplaceMapList cp_well ctf_2fort");
            string before = File.ReadAllText(file);

            Assert.Throws<ArgumentOutOfRangeException>(() => instance.Run(command));
            Assert.Equal(before, File.ReadAllText(file));
        }
    }
}
