using System;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.Customization;
using MNUFileCreator.Example;
using Xunit;

namespace MNUFileCreator.Tests
{
    /// <summary>
    /// Runs the plug-in as the example host joins it, on a copy of the sample main customization
    /// file in a user profile of its own. The tests share process-wide state (the host's system
    /// variables, USERPROFILE, standard output), so they stay in this one class and run one at a time.
    /// </summary>
    public class PluginTests : IDisposable
    {
        private readonly string profile = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly string mainFile;
        private readonly string partialFile;
        private readonly string commandsFile;

        public PluginTests()
        {
            string applications = Path.Combine(profile, "CaldeVioler", "Applications");
            Directory.CreateDirectory(applications);
            Environment.SetEnvironmentVariable("USERPROFILE", profile);
            mainFile = Path.Combine(profile, "acad.cuix");
            File.Copy("acad.cuix", mainFile);
            // The plug-in's own backslash path, which it lists in the main file.
            partialFile = Path.Combine(profile, @"CaldeVioler\Applications", "CaldeVio.cuix");
            commandsFile = Path.Combine(applications, "autocad.mnu");
        }

        public void Dispose()
        {
            Directory.Delete(profile, true);
        }

        /// <summary>Runs the host on the main file and returns the commands queued on the command line.</summary>
        private string RunHost()
        {
            StringWriter commandLine = new StringWriter();
            TextWriter stdout = Console.Out;
            Console.SetOut(commandLine);
            try
            {
                Host.Run(mainFile.Substring(0, mainFile.Length - ".cuix".Length));
            }
            finally
            {
                Console.SetOut(stdout);
            }
            return commandLine.ToString();
        }

        [Fact]
        public void FirstLoad_BuildsThePartialFileAndRegistersItInTheMainFile()
        {
            string queued = RunHost();

            CustomizationSection partial = new CustomizationSection(partialFile);
            RibbonTabSource tab = Assert.Single(partial.MenuGroup.RibbonRoot.RibbonTabSources);
            RibbonPanelSource panel = Assert.Single(partial.MenuGroup.RibbonRoot.RibbonPanelSources);
            Assert.Equal("CaldeVio_TabID", tab.Id);
            Assert.Equal(panel.ElementID, Assert.Single(tab.Items).PanelId);
            RibbonRow row = (RibbonRow)Assert.Single(panel.Items);
            string[][] rowPanels = row.Items.Cast<RibbonRowPanel>()
                .Select(rowPanel => rowPanel.Items.Cast<RibbonRow>().Select(buttonRow => ((RibbonCommandButton)Assert.Single(buttonRow.Items)).MacroID).ToArray()).ToArray();
            Assert.Equal(new[] { new[] { "SC_Toggle_Scroll_Mode", "SC_Toggle_Object_Move_Mode" }, new[] { "SC_Toggle_Rotation_Center", "SC_Toggle_Rotation_Axis" } }, rowPanels);

            PopMenu menu = Assert.Single(partial.MenuGroup.PopMenus);
            Assert.Equal("CaldeVio_MenuID", menu.ElementID);
            Assert.Equal(new[] { "SC_Toggle_Scroll_Mode", "SC_Toggle_Rotation_Center", "SC_Toggle_Rotation_Axis", "SC_Toggle_Object_Move_Mode" },
                menu.PopMenuItems.Cast<PopMenuItem>().Select(item => item.MenuMacroReference.macro.Command));
            // The button images are the placeholders beside the plug-in's DLL.
            Assert.All(Assert.Single(partial.MenuGroup.MacroGroups).MenuMacros, macro => Assert.True(File.Exists(macro.macro.SmallImage)));

            CustomizationSection main = new CustomizationSection(mainFile);
            Assert.Equal(partialFile, Assert.Single(main.PartialCuiFiles));
            CustomizationSection[] sections = { partial };
            // Each workspace gets the tab, and the menu, added last, is moved to the third-from-last slot.
            Assert.All(main.Workspaces, workspace => Assert.Contains(workspace.WorkspaceRibbonRoot.WorkspaceTabs, tabRef => tabRef.FindTabSource(sections) == tab));
            Assert.Equal(new[] { "ID_MnFile", "CaldeVio_MenuID", "ID_MnDraw", "ID_MnView" }, main.Workspaces[0].WorkspacePopMenus.Select(wsMenu => wsMenu.PopMenuID));
            Assert.Equal(new[] { "ID_MnFile", "CaldeVio_MenuID", "ID_MnView", "ID_MnDraw" }, main.Workspaces[1].WorkspacePopMenus.Select(wsMenu => wsMenu.PopMenuID));

            Assert.Equal("_cuiunload ACAD\n_cuiload \"" + mainFile + "\"\nRIBBON \nMENUBAR 1\nfiledia 1 \n", queued);
        }

        [Fact]
        public void CommandsFile_ListsTheMenusOfTheMainAndPartialFiles()
        {
            RunHost();

            Assert.Equal(new[]
            {
                "# AutoCAD commands file",
                "",
                "[Modes]",
                "None                                   = 1",
                "2D Mode                                = 2",
                "3D Mode                                = 3",
                "",
                "[MenuBar]",
                // "&" removed; a submenu referenced before it is defined, written before the commands.
                "0File                                  = {}",
                "1Export                                = {}",
                // Control codes stripped; the label is shorter than the macro's name "Export to PDF".
                "2PDF...                                = {}_exportpdf|Writes the drawing to a PDF file",
                "1New                                   = {}_new|Creates a new drawing",
                "1Open...                               = {}_open|Opens an existing drawing",
                // No help: the name stands in; the separator and the empty "Recent Files" macro are skipped.
                "1Close                                 = {}_close|Close",
                "0Draw                                  = {}",
                // A submenu that is never defined.
                "1Unknown                               = {}",
                // The macro's name "Line" is shorter than the label "&Line", so it is kept.
                "1Line                                  = {}_line|Creates straight line segments",
                "1Circle                                = {}_circle|Creates a circle",
                // The "$(...)" condition is removed from the menu's name; ^P codes are stripped too.
                "0View                                  = {}",
                "1Grid                                  = {}_grid|Turns the grid on or off",
                "0CaldeVio                              = {}",
                "1Scroll Trees and Lists                = {}SC_Toggle_Scroll_Mode|Enables scrolling in trees and lists with the SpaceMouse",
                "1Use Selection as Rotation Center      = {}SC_Toggle_Rotation_Center|Rotate around the selected object",
                "1Use Selected Line as Rotation Axis    = {}SC_Toggle_Rotation_Axis|Rotate around the selected line",
                "1Move Selected Object                  = {}SC_Toggle_Object_Move_Mode|Activate object movement",
            }, File.ReadAllLines(commandsFile));
        }

        [Fact]
        public void CommandsFile_ListsATopLevelMenuDefinedInTwoFilesOnce()
        {
            // A main file whose own top-level menu has the element id of the plug-in's menu.
            CustomizationSection main = new CustomizationSection();
            main.MenuGroupName = "ACAD";
            PopMenu menu = new PopMenu("Tools", null, null, main.MenuGroup);
            menu.ElementID = "CaldeVio_MenuID";
            new MacroGroup("ACAD", main.MenuGroup).CreateMenuMacro("Options", "_options", null, "Shows the options", MacroType.Any, "", "", "ID_Options");
            new PopMenuItem(menu, -1).MacroID = "ID_Options";
            main.SaveAs(mainFile);

            RunHost();

            string[] menuBar = File.ReadAllLines(commandsFile).SkipWhile(line => line != "[MenuBar]").Skip(1).ToArray();
            Assert.Equal(new[] { "0CaldeVio", "1Options", "1Scroll Trees and Lists", "1Use Selection as Rotation Center", "1Use Selected Line as Rotation Axis", "1Move Selected Object" },
                menuBar.Select(line => line.Substring(0, line.IndexOf("  ", StringComparison.Ordinal))));
        }

        [Fact]
        public void ExistingFiles_AreKept()
        {
            File.WriteAllText(partialFile, "partial");
            File.WriteAllText(commandsFile, "commands");

            string queued = RunHost();

            Assert.Equal("partial", File.ReadAllText(partialFile));
            Assert.Equal("commands", File.ReadAllText(commandsFile));
            Assert.Equal(File.ReadAllText("acad.cuix"), File.ReadAllText(mainFile));
            Assert.Equal("", queued);
        }

        [Fact]
        public void MissingMainFile_CreatesNothing()
        {
            File.Delete(mainFile);
            // The commands file is there already, so the job that would report the missing file stays off.
            File.WriteAllText(commandsFile, "commands");

            string queued = RunHost();

            Assert.False(File.Exists(partialFile));
            Assert.False(File.Exists(mainFile));
            Assert.Equal("", queued);
        }
    }
}
