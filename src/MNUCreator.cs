/*
 * An AutoCAD extension that, about a second after loading, makes sure two files exist in a folder
 * under the user profile. The first is a partial customization (.cuix) file that adds a ribbon
 * tab, a panel, a pull-down menu and four toggle commands. The second is a text .mnu file listing
 * the menu tree and its commands. Initialize only starts a timer, and its first tick runs both
 * checks, so each file is built only when it is missing. CreateRibbonsAndMenus builds the partial
 * file, registers it in the main customization file and its workspaces, then saveCui saves and
 * reloads through queued command strings. CreateMNUFile parses the pull-down menus of the main and
 * partial files into CommandMenu trees through ParseMenusSub, and WriteMNURekursion writes them as
 * padded "key = value" lines.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Customization;
using Autodesk.AutoCAD.Runtime;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace MNUFileCreator
{
    /// <summary>
    /// Implements IExtensionApplication, so AutoCAD calls Initialize when the assembly loads and
    /// Terminate when it unloads.
    /// </summary>
    public class MNUCreator : IExtensionApplication
    {

        #region CaldeVioler Macro definitions !!!
        /// <summary>
        /// Each group of five constants below (ID, command, text, image file, help) feeds one
        /// CreateRibbonAndMenuButton call; ID and command are the same string, and the command is
        /// what the duplicate check compares.
        /// </summary>
        private const string MACRO_SCROLL_ID = "SC_Toggle_Scroll_Mode";
        private const string MACRO_SCROLL_Command = "SC_Toggle_Scroll_Mode";
        private const string MACRO_SCROLL_Text = "Scroll Trees and Lists";
        private const string MACRO_SCROLL_Img = "SC_Scroll.png";
        private const string MACRO_SCROLL_Help = "Enables scrolling in trees and lists with the SpaceMouse";

        private const string MACRO_ROTCENTER_ID = "SC_Toggle_Rotation_Center";
        private const string MACRO_ROTCENTER_Command = "SC_Toggle_Rotation_Center";
        private const string MACRO_ROTCENTER_Text = "Use Selection as Rotation Center";
        private const string MACRO_ROTCENTER_Img = "SC_RotCenter.png";
        private const string MACRO_ROTCENTER_Help = "Rotate around the selected object";

        private const string MACRO_ROTAXIS_ID = "SC_Toggle_Rotation_Axis";
        private const string MACRO_ROTAXIS_Command = "SC_Toggle_Rotation_Axis";
        private const string MACRO_ROTAXIS_Text = "Use Selected Line as Rotation Axis";
        private const string MACRO_ROTAXIS_Img = "SC_RotAxis.png";
        private const string MACRO_ROTAXIS_Help = "Rotate around the selected line";

        private const string MACRO_MOVE_ID = "SC_Toggle_Object_Move_Mode";
        private const string MACRO_MOVE_Command = "SC_Toggle_Object_Move_Mode";
        private const string MACRO_MOVE_Text = "Move Selected Object";
        private const string MACRO_MOVE_Img = "SC_MoveMode.png";
        private const string MACRO_MOVE_Help = "Activate object movement";
        #endregion

        /// <summary>
        /// The one-shot delay timer; it is set back to null once its first tick has run.
        /// </summary>
        private Timer menuTimer = null;
        /// <summary>
        /// Does no customization work itself; it only schedules the file checks, and any failure
        /// creating the timer is shown in a message box instead of escaping to AutoCAD.
        /// </summary>
        public void Initialize()
        {
            try
            {
                menuTimer = new Timer();
                // The interval is in milliseconds, so the checks run roughly one second after
                // Initialize.
                menuTimer.Interval = 1000;
                menuTimer.Tick += menuTimer_Tick;
                menuTimer.Start();
            }
            catch (System.Exception ex)
            {
                MessageBox.Show("Exception in MNUCreator:\n" + ex.ToString(), "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        public void Terminate()
        {
        }

        /// <summary>
        /// We have to wait a little before checking for the menu file (mnu).
        /// </summary>
        private void menuTimer_Tick(object sender, EventArgs e)
        {
            // Stopping and disposing on the first tick makes the timer fire once, so the checks
            // below run once per load.
            menuTimer.Stop();
            menuTimer.Dispose();
            menuTimer = null;

            string path = Path.Combine(Environment.GetEnvironmentVariable("USERPROFILE"), @"CaldeVioler\Applications");
            path = Path.Combine(path, @"CaldeVio.cuix");
            if (!File.Exists(path))
            {
                // An existing partial file is never rebuilt; deleting it makes the next load
                // recreate the ribbon and menu.
                CreateRibbonsAndMenus(path);
            }

            string mnupath = Path.Combine(Environment.GetEnvironmentVariable("USERPROFILE"), @"CaldeVioler\Applications");
            mnupath = Path.Combine(mnupath, @"autocad.mnu");
            if (!File.Exists(mnupath))
            {
                // When both steps run in the same tick, the main file has already been saved with
                // the new partial file registered, so that file's menu is included in the .mnu
                // output.
                CreateMNUFile(mnupath);
            }
        }

        /// <summary>
        /// Create ribbon and menus
        /// </summary>
        /// <param name="scCuiFile">CUI file for CaldeVioler ribbons</param>
        private void CreateRibbonsAndMenus(string scCuiFile)
        {
            // Repeats the caller's check, so a direct call does nothing when the target file is
            // already there.
            if (File.Exists(scCuiFile))
            {
                return;
            }

            // Used as the menu group name, the tab and panel names, and the prefix of every
            // element ID, for example "CaldeVio_TabID", "CaldeVio_PanelID" and "CaldeVio_MenuID".
            string scGroupItemName = "CaldeVio";
            try
            {
                // MENUNAME gives the main customization file without its extension; appending
                // ".cuix" gives the file to load, and the method returns quietly when that file
                // does not exist.
                String menuStr = String.Format("{0}.cuix", Application.GetSystemVariable("MENUNAME"));
                if (!File.Exists(menuStr)) return;

                // Load existing menu
                CustomizationSection mainCS = new CustomizationSection(menuStr);
                // A new, empty section; it reaches disk only through the SaveAs call below, which
                // turns it into the partial file.
                CustomizationSection spaceCS = new CustomizationSection();

                if (mainCS != null && spaceCS != null)
                {

                    spaceCS.MenuGroupName = scGroupItemName;

                    RibbonPanelSource spacePanel = null;
                    RibbonRowPanel spaceRowPanel = null;
                    RibbonRowPanel spaceRotationRowPanel = null;

                    // ################################################## Ribbon ###################################################################
                    // We only need one tab, so we reuse the CaldeVioler tab
                    RibbonTabSource spaceTabSource = null;
                    // The tab lookup by Id keeps a second tab from being added when the section
                    // already contains one with the same Id.
                    foreach (RibbonTabSource tabSrc in spaceCS.MenuGroup.RibbonRoot.RibbonTabSources)
                    {
                        if (tabSrc.Id == scGroupItemName + "_TabID")
                        {
                            spaceTabSource = tabSrc;
                            break;
                        }
                    }
                    if (spaceTabSource == null)
                    {
                        // CaldeVioler ribbon not yet defined in CustomizationSection
                        spaceTabSource = new RibbonTabSource(spaceCS.MenuGroup.RibbonRoot);
                        spaceTabSource.Name = spaceTabSource.Text = scGroupItemName;
                        // Id and ElementID get the same value, so the workspace check later can
                        // compare Ids and the panel reference can use the element.
                        spaceTabSource.Id = spaceTabSource.ElementID = spaceTabSource.Name + "_TabID";
                        spaceTabSource.Aliases.Add(spaceTabSource.Name.ToUpper());
                        spaceCS.MenuGroup.RibbonRoot.RibbonTabSources.Add(spaceTabSource);
                    }


                    // ---------------------------------------------- Panel ----------------------------------------------
                    // Reuse the panel if it exists
                    foreach (RibbonPanelSource panel in spaceCS.MenuGroup.RibbonRoot.RibbonPanelSources)
                    {
                        // When an existing panel is reused, spaceRowPanel and
                        // spaceRotationRowPanel stay null, so CreateRibbonAndMenuButton then skips
                        // the ribbon buttons and creates only macros and menu items.
                        if (panel.Id == scGroupItemName + "_PanelID")
                        {
                            spacePanel = panel;
                            
                            foreach (var item in spacePanel.Items)
                            {
                                MessageBox.Show(item.GetType().ToString());
                            }
                            break;
                        }
                    }
                    if (spacePanel == null)
                    {
                        // customized CaldeVioler panel not yet defined in CustomizationSection
                        spacePanel = new RibbonPanelSource(spaceCS.MenuGroup.RibbonRoot);
                        spacePanel.Name = spacePanel.Text = scGroupItemName;
                        spacePanel.Id = spacePanel.ElementID = spacePanel.Name + "_PanelID";
                        spaceCS.MenuGroup.RibbonRoot.RibbonPanelSources.Add(spacePanel);


                        // Row must be added explicitly
                        RibbonRow row1 = new RibbonRow();
                        // The layout is panel, then row, then row panel; the first row panel
                        // receives the scroll and move buttons and the second receives the two
                        // rotation buttons.
                        spacePanel.Items.Add(row1);

                        spaceRowPanel = new RibbonRowPanel(spacePanel);
                        row1.Items.Add(spaceRowPanel);

                        spaceRotationRowPanel = new RibbonRowPanel(spacePanel);
                        row1.Items.Add(spaceRotationRowPanel);
                    }


                    // ############################################# Tab panel reference ####################################################
                    // the panel has to be referenced by the tab
                    if (spacePanel != null && spaceTabSource != null)
                    {
                        // The tab refers to the panel by its ElementID; the scan stops a second
                        // reference to the same panel from being added.
                        bool add = true;
                        foreach (RibbonPanelSourceReference panelRef in spaceTabSource.Items)
                        {
                            if (panelRef.PanelId == spacePanel.ElementID)
                            {
                                add = false;
                                break;
                            }
                        }
                        if (add)
                        {
                            RibbonPanelSourceReference panelRef = new RibbonPanelSourceReference(spaceTabSource);
                            panelRef.PanelId = spacePanel.ElementID;
                            panelRef.ElementID = scGroupItemName + "_TAB_PANEL";
                            spaceTabSource.Items.Add(panelRef);
                        }


                    }

                    // ################################################## Menu ###################################################################
                    PopMenu spacePopMenu = null;
                    // The menu is matched by Name, while workspaces match it by ElementID further
                    // down.
                    foreach (PopMenu itemPopMenu in spaceCS.MenuGroup.PopMenus)
                    {
                        if (itemPopMenu.Name == scGroupItemName)
                        {
                            spacePopMenu = itemPopMenu;
                            break;
                        }
                    }
                    if (spacePopMenu == null)
                    {
                        // popmenu not yet defined in CustomizationSection
                        System.Collections.Specialized.StringCollection menuAliases = new System.Collections.Specialized.StringCollection();
                        menuAliases.Add(scGroupItemName.ToUpper());
                        // A new menu gets the ElementID "CaldeVio_MenuID", which the workspace
                        // loop below compares against.
                        spacePopMenu = new PopMenu(scGroupItemName, menuAliases, scGroupItemName, spaceCS.MenuGroup);
                        spacePopMenu.ElementID = scGroupItemName + "_MenuID";
                    }


                    // ################################################## Commands ###################################################################
                    MacroGroup spaceMacGroup = null;
                    if (spacePanel != null)
                    {
                        // In either branch, the first macro group of the menu group is the one
                        // that receives the four macros.
                        if (spaceCS.MenuGroup.MacroGroups.Count == 0)
                        {
                            spaceMacGroup = new MacroGroup("CaldeVioler_MacGroup", spaceCS.MenuGroup);
                        }
                        spaceMacGroup = spaceCS.MenuGroup.MacroGroups[0];

                        // SC_Toggle_Scroll_Mode
                        CreateRibbonAndMenuButton(spaceRowPanel, spacePopMenu, spaceMacGroup, MACRO_SCROLL_ID, MACRO_SCROLL_Command, MACRO_SCROLL_Text, MACRO_SCROLL_Help, MACRO_SCROLL_Img);

                        // SC_Toggle_Rotation_Center
                        CreateRibbonAndMenuButton(spaceRotationRowPanel, spacePopMenu, spaceMacGroup, MACRO_ROTCENTER_ID, MACRO_ROTCENTER_Command, MACRO_ROTCENTER_Text, MACRO_ROTCENTER_Help, MACRO_ROTCENTER_Img);

                        // SC_Toggle_Rotation_Axis
                        CreateRibbonAndMenuButton(spaceRotationRowPanel, spacePopMenu, spaceMacGroup, MACRO_ROTAXIS_ID, MACRO_ROTAXIS_Command, MACRO_ROTAXIS_Text, MACRO_ROTAXIS_Help, MACRO_ROTAXIS_Img);

                        // SC_Toggle_Object_Move_Mode
                        CreateRibbonAndMenuButton(spaceRowPanel, spacePopMenu, spaceMacGroup, MACRO_MOVE_ID, MACRO_MOVE_Command, MACRO_MOVE_Text, MACRO_MOVE_Help, MACRO_MOVE_Img);
                    }




                    // ###################################################### Save !! ###################################################
                    // save CaldeVioler custCIU 
                    // ------- Using SaveAs, the SaveAs method will only write non-empty child elements to the stream/file. If the file being saved 
                    // to already exists, then any existing child items that are empty in the current CuiElement object, will remain unmodified 
                    // in the file.         
                    spaceCS.SaveAs(scCuiFile);

                    // Add partial file if it doesn't exist there
                    if (!mainCS.PartialCuiFiles.Contains(scCuiFile))
                    {
                        mainCS.PartialCuiFiles.Add(scCuiFile);
                    }

                    // ################################################## workspace ###################################################################
                    // if a new tab is added it has to be added to the current workspeace
                    Collection<CustomizationSection> secondaryCustomizations = new Collection<CustomizationSection>();
                    // FindTabSource looks for tab sources only in the sections passed to it, so
                    // only tabs from the new section can match the new tab.
                    secondaryCustomizations.Add(spaceCS);

                    // Every workspace in the main file gets the tab and the menu, not only the
                    // current one.
                    foreach (Workspace ws in mainCS.Workspaces)
                    {
                        bool add = true;
                        foreach (WSRibbonTabSourceReference tabRef in ws.WorkspaceRibbonRoot.WorkspaceTabs)
                        {
                            RibbonTabSource tabSrc = tabRef.FindTabSource(secondaryCustomizations);
                            if (tabSrc != null && tabSrc.Id == spaceTabSource.Id)
                            {
                                add = false;
                                break;
                            }
                        }
                        if (add)
                        {
                            WSRibbonTabSourceReference spaceTab = WSRibbonTabSourceReference.Create(spaceTabSource);
                            // The reference is created from the tab source, parented to the
                            // workspace's ribbon root and then appended to its tab list.
                            spaceTab.SetParent(ws.WorkspaceRibbonRoot);
                            ws.WorkspaceRibbonRoot.WorkspaceTabs.Add(spaceTab);
                            spaceTab = null;
                        }

                        // menu
                        add = true;
                        // Null entries in the workspace menu list are skipped; a matching
                        // PopMenuID means this workspace already shows the menu.
                        foreach (WorkspacePopMenu wsMenuitem in ws.WorkspacePopMenus)
                        {
                            if (wsMenuitem != null)
                            {
                                if (wsMenuitem.PopMenuID == spacePopMenu.ElementID)
                                {
                                    add = false;
                                    break;
                                }
                            }
                        }
                        if (add)
                        {
                            WorkspacePopMenu spacePop = new WorkspacePopMenu(ws, spacePopMenu);
                            spacePop.Display = 1;
                            // With five entries and the new one at index 4, removal leaves four
                            // and insertion at 4 - 2 = 2 makes it the third entry, with two
                            // entries after it; with two or fewer entries it stays where it is.
                            if (ws.WorkspacePopMenus.IndexOf(spacePop) == ws.WorkspacePopMenus.Count - 1 && ws.WorkspacePopMenus.Count > 2)
                            {
                                // if menu added at the end, move it to the front
                                ws.WorkspacePopMenus.Remove(spacePop);
                                ws.WorkspacePopMenus.Insert(ws.WorkspacePopMenus.Count - 2, spacePop);
                            }
                        }
                    }

                    // ###################################################### Save again with new Settings from workspace !! ###################################################
                    saveCui(mainCS);
                }
            }
            catch (System.Exception ex)
            {
                MessageBox.Show(ex.ToString());
            }
        }

        /// <summary>
        /// Create ribbonitem and the related macro and menu item
        /// </summary>
        /// <param name="panelSrc">Ribbon row panel</param>
        /// <param name="menu">Menu</param>
        /// <param name="macGroup">Macro group</param>
        /// <param name="MacroID">Macro ID</param>
        /// <param name="MacroCommand">To check if the command has not already be added</param>
        /// <param name="MacroText">Text</param>
        /// <param name="MacroHelp">Help text</param>
        /// <param name="MacroImage">Filename of the image file</param>
        private static void CreateRibbonAndMenuButton(RibbonRowPanel panelSrc, PopMenu menu, MacroGroup macGroup, string MacroID, string MacroCommand, string MacroText, string MacroHelp, string MacroImage)
        {
            // Without a macro group there is nowhere to create the macro, so nothing is added: no
            // button and no menu item.
            if (macGroup == null || macGroup.MenuMacros == null)
            {
                return;
            }

            // check if the command has already been defined!
            foreach (MenuMacro macro in macGroup.MenuMacros)
            {
                // An existing macro with the same command skips the button and the menu item too,
                // so a command is added only once per macro group.
                if (macro.macro.Command == MacroCommand)
                {
                    return;
                }
            }

            // get the full path of the image ( same directory as this dll!!! )
            string imageFileName = "";
            // The image is looked up next to the loaded assembly; with the DLL in "C:\Plugins",
            // "SC_Scroll.png" becomes "C:\Plugins\SC_Scroll.png", and a missing file leaves an
            // empty image name.
            if (MacroImage.Length > 0)
            {
                Assembly assem = Assembly.GetAssembly(typeof(MNUCreator));
                if (assem != null)
                {
                    imageFileName = Path.Combine(Path.GetDirectoryName(assem.Location), MacroImage);
                    if (!File.Exists(imageFileName))
                    {
                        imageFileName = "";
                    }
                }
            }

            // create the macro including menu entry!
            MenuMacro spaceMacro = macGroup.CreateMenuMacro(MacroText, MacroCommand, MacroText, MacroHelp, MacroType.Any, imageFileName, imageFileName, MacroID);
            spaceMacro.ElementID = MacroID;


            // create the ribbon 
            // PanelSrc must be a row panel (in Panel > Row > Row Panel)
            if (panelSrc != null)
            {
                // Each call adds a new row to the given row panel and puts a single large button
                // with text into that row.
                RibbonRow row = new RibbonRow();
                panelSrc.Items.Add(row);

                RibbonCommandButton button = new RibbonCommandButton(row);
                button.Text = MacroText;
                // The button is linked to the macro through its ElementID, not through the command
                // string.
                button.MacroID = spaceMacro.ElementID;
                button.ButtonStyle = RibbonButtonStyle.LargeWithText;
                // The help text serves both as key tip and as tooltip title.
                button.KeyTip = MacroHelp;
                button.TooltipTitle = MacroHelp;
                row.Items.Add(button);
            }


            // Menu
            bool add = true;
            // A menu item already pointing at this MacroID means the menu entry is not created
            // again.
            foreach (PopMenuItem item in menu.PopMenuItems)
            {
                if (item.MacroID == MacroID)
                {
                    add = false;
                    break;
                }
            }
            if (add)
            {
                // The item is built with the menu as its parent, then linked to the macro by
                // ElementID and labelled with the display text.
                PopMenuItem spaceMenu = new PopMenuItem(menu, -1);
                spaceMenu.MacroID = spaceMacro.ElementID;
                spaceMenu.Name = MacroText;
            }

        }



        /// <summary>
        /// Saves cui datafile
        /// </summary>
        /// <param name="mainCS">Existing MenuGroup</param>
        public void saveCui(CustomizationSection mainCS)
        {
            // Save writes the main file, including the partial-file list and workspace entries
            // added by the caller.
            if (mainCS == null) { return; }

            // This will save any changes to the CUI file
            mainCS.Save();

            // Individual CUI files must be unloaded and loaded again.
            // Open all partial cui file in CustomizationSection. This is required for CuiUnload.
            CustomizationSection[] csarray = new CustomizationSection[mainCS.PartialCuiFiles.Count];
            int i = 0;
            foreach (string path in mainCS.PartialCuiFiles)
            {
                if (File.Exists(path))
                {
                    csarray[i] = new CustomizationSection(path);
                    if (csarray[i] != null)
                    {
                        try
                        {
                            // An error while saving one partial file is ignored, so the remaining
                            // files and the reload below are still processed.
                            csarray[i].Save(); // Save again because of strange ribbon bug where 2 ribbons tabs for the same tab are added!
                        }
                        catch { }
                    }
                    i++;
                }
            }

            // reload cui file
            string mainMenuGroupName = mainCS.MenuGroup.Name;
            String fileName = mainCS.CUIFileName;
            String fullPath = "\"" + fileName + "\"";

            // With FILEDIA at 0 the load command reads its file name from the command line instead
            // of opening a dialog; the last queued string sets it back to 1.
            Application.SetSystemVariable("FILEDIA", 0);
            // SendStringToExecute queues the text for the command line, so these commands run in
            // the order sent, after the current code returns; "\n" and a trailing space act as
            // Enter.
            Application.DocumentManager.MdiActiveDocument.SendStringToExecute(@"_cuiunload " + mainMenuGroupName + "\n", false, false, true);
            Application.DocumentManager.MdiActiveDocument.SendStringToExecute(@"_cuiload " + fullPath + "\n", false, false, true);

            // After the reload the ribbon is shown and MENUBAR is set to 1 so the new menu can be
            // seen.
            Application.DocumentManager.MdiActiveDocument.SendStringToExecute("RIBBON ", false, false, true);
            Application.DocumentManager.MdiActiveDocument.SendStringToExecute("MENUBAR 1\n", false, false, true);
            Application.DocumentManager.MdiActiveDocument.SendStringToExecute(@"filedia 1 ", false, false, true);
        }


        /// <summary>
        /// A node of the .mnu tree; a node is kept under its menu's ElementID, so the same instance
        /// can be the submenu of several parents.
        /// </summary>
        private class CommandMenu
        {
            public List<CommandMenu> SubMenus;
            public List<CommandItem> Commands;

            public string MenuName = "";

            public CommandMenu(string name)
            {
                this.MenuName = name;
                this.SubMenus = new List<CommandMenu>();
                this.Commands = new List<CommandItem>();
            }
        }

        /// <summary>
        /// One menu entry holding the cleaned macro command, the label and the help text that are
        /// written to the .mnu file.
        /// </summary>
        private class CommandItem
        {
            public string CMD = "";
            public string Name = "";
            public string Help = "";
        }

        /// <summary>
        /// Gathers menus from the main file and then from every partial file that exists, all into
        /// one tree, then writes the tree; any exception ends in a message box, and the writer is
        /// closed in every case.
        /// </summary>
        private void CreateMNUFile(string path)
        {
            StreamWriter sw = null;
            try
            {
                // Grows to the longest menu or command name seen while parsing; the +5 below sets
                // the column where "=" is written.
                int longest = 0;

                // load main cui
                CustomizationSection spaceCS = new CustomizationSection(String.Format("{0}.cuix", Application.GetSystemVariable("MENUNAME")));

                // parse all controls
                List<CommandMenu> MainMenus = new List<CommandMenu>();
                // Maps each ElementID to its node, so a submenu reference met before its menu, or
                // in another file, resolves to the same node once that menu is parsed.
                Dictionary<string, CommandMenu> AllMenuHash = new Dictionary<string, CommandMenu>();

                // add all controls of the main menu
                ParseMenusSub(ref longest, spaceCS, MainMenus, AllMenuHash);

                // add all controls of the partial menus
                foreach (string partiPath in spaceCS.PartialCuiFiles)
                {
                    if (File.Exists(partiPath))
                    {
                        CustomizationSection cs = new CustomizationSection(partiPath);
                        if (cs != null)
                        {
                            ParseMenusSub(ref longest, cs, MainMenus, AllMenuHash);
                        }
                    }
                }


                // ----------------------------------------- MNU FILE ------------------------------------
                longest += 5;
                // Overwrites any existing file (append is false) and writes in the system default
                // encoding.
                sw = new StreamWriter(path, false, System.Text.Encoding.Default);

                sw.WriteLine("# AutoCAD commands file");
                sw.WriteLine();
                // A fixed [Modes] section with three entries comes first, then [MenuBar] with one
                // tree for each top-level menu.
                sw.WriteLine("[Modes]");
                sw.WriteLine("None".PadRight(longest) + "= 1");
                sw.WriteLine("2D Mode".PadRight(longest) + "= 2");
                sw.WriteLine("3D Mode".PadRight(longest) + "= 3");
                sw.WriteLine("");
                sw.WriteLine("[MenuBar]");
                foreach (var item in MainMenus)
                {
                    WriteMNURekursion(ref sw, item, longest, 0);
                }
            }
            catch (System.Exception ex)
            {
                MessageBox.Show("Exception in MNUCreator:\n" + ex.ToString(), "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                if (sw != null)
                {
                    sw.Close();
                }
                System.Threading.Thread.Sleep(500);
            }
        }


        /// <summary>
        /// Parse menus
        /// </summary>
        /// <param name="longest"></param>
        /// <param name="cs"></param>
        /// <param name="MainMenus"></param>
        /// <param name="AllMenuHash"></param>
        private void ParseMenusSub(ref int longest, CustomizationSection cs, List<CommandMenu> MainMenus, Dictionary<string, CommandMenu> AllMenuHash)
        {
            // Called once for the main section and once for each partial section; the list, the
            // dictionary and longest carry over from call to call.
            foreach (PopMenu popMenu in cs.MenuGroup.PopMenus)
            {
                if (!AllMenuHash.ContainsKey(popMenu.ElementID))
                {
                    AllMenuHash.Add(popMenu.ElementID, new CommandMenu(popMenu.Name));
                }
                // A node first created by a submenu reference with the name "Unknown" gets its
                // real name here.
                CommandMenu menu = AllMenuHash[popMenu.ElementID];
                // "&" markers are removed and every "$(...)" span is stripped, so "&File" becomes
                // "File".
                menu.MenuName = RemoveCondition(popMenu.Name.Replace("&", ""));
                if (menu.MenuName.Length > longest)
                {
                    longest = menu.MenuName.Length;
                }
                if (popMenu.TopLevelMenu)
                {
                    // Contains compares references, so a top-level menu is listed once even if it
                    // is parsed again.
                    if (!MainMenus.Contains(menu))
                    {
                        MainMenus.Add(menu);
                    }
                }
                foreach (var item in popMenu.PopMenuItems)
                {
                    if (item is PopMenuItem)
                    {
                        PopMenuItem pit = item as PopMenuItem;
                        if (pit != null)
                        {
                            if (!pit.IsSeparator && pit.MenuMacroReference != null)
                            {
                                MenuMacro mac = pit.MenuMacroReference;
                                if (mac.macro != null)
                                {
                                    Macro macro = mac.macro;
                                    CommandItem cisub = new CommandItem();
                                    // "$M=" becomes "M=", the caret sequences ^C, ^P, ^R and ^Z in
                                    // either case are deleted, and the result is trimmed;
                                    // "^C^C_LINE " becomes "_LINE".
                                    cisub.CMD = macro.Command.Replace("$M=", "M=").Replace("^C", "").Replace("^c", "").Replace("^P", "").Replace("^p", "").Replace("^R", "").Replace("^r", "").Replace("^Z", "").Replace("^z", "").Trim();
                                    cisub.Help = macro.HelpString;

                                    // The display name is used only when it is non-empty and
                                    // strictly shorter than the macro name; with "Line" against
                                    // "Line" the lengths are equal, so the macro name is used.
                                    if (pit.DisplayName.Length > 0 && pit.DisplayName.Length < macro.Name.Length) // DisplayName contains sometimes duplicates
                                    {
                                        cisub.Name = pit.DisplayName.Replace("&", "");
                                    }
                                    else
                                    {
                                        cisub.Name = macro.Name.Replace("&", "");
                                    }

                                    // Empty help falls back to the name, so every written command
                                    // line has text after the "|".
                                    if (cisub.Help == null || cisub.Help.Length == 0)
                                    {
                                        cisub.Help = cisub.Name;
                                    }

                                    if (cisub.Name.Length > longest)
                                    {
                                        longest = cisub.Name.Length;
                                    }
                                    // Commands whose cleaned command is empty are still stored but
                                    // are skipped when the file is written.
                                    menu.Commands.Add(cisub);
                                }
                            }
                        }
                    }
                    else if (item is PopMenuRef)
                    {
                        PopMenuRef pmr = item as PopMenuRef;
                        if (pmr != null)
                        {
                            // The reference holds the submenu's ElementID; a placeholder node is
                            // created when that menu has not been parsed yet and keeps the name
                            // "Unknown" if it never is.
                            if (pmr.MenuReference != null && pmr.MenuReference.Length > 0)
                            {
                                if (!AllMenuHash.ContainsKey(pmr.MenuReference))
                                {
                                    AllMenuHash.Add(pmr.MenuReference, new CommandMenu("Unknown"));
                                }
                                menu.SubMenus.Add(AllMenuHash[pmr.MenuReference]);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Writes the menu line with its level digit in front, then its submenus one level deeper,
        /// then its own commands at level + 1; a top-level "File" gives "0File" padded and "= {}",
        /// and a command "New" with "_NEW" and help "New drawing" gives "1New" padded and "=
        /// {}_NEW|New drawing".
        /// </summary>
        private void WriteMNURekursion(ref StreamWriter sw, CommandMenu menu, int longest, int ebene)
        {
            sw.WriteLine((ebene.ToString() + menu.MenuName).PadRight(longest) + "= {}");
            foreach (var subitem in menu.SubMenus)
            {
                WriteMNURekursion(ref sw, subitem, longest, ebene + 1);
            }
            foreach (var item in menu.Commands)
            {
                if (item.CMD != null && item.CMD.Length > 0)
                {
                    sw.WriteLine(((ebene + 1).ToString() + item.Name).PadRight(longest) + "= {}" + item.CMD + "|" + item.Help);
                }
            }
        }

        /// <summary>
        /// Removes every "$(...)" span, including nested parentheses, and keeps all other text; cnt
        /// is the nesting depth, and parentheses outside a span are kept as they are.
        /// </summary>
        private string RemoveCondition(string s)
        {
            string res = "";
            int cnt = 0;
            for (int i = 0; i < s.Length; i++)
            {
                // A span starts only at depth 0 when "$" is directly followed by "("; the extra
                // i++ skips that "(". For "$(if,$(getvar,x),!.)Grid" the depth goes 1, 2, 1, 0 and
                // the result is "Grid", while an unclosed span drops the rest of the string.
                if (cnt == 0 && i + 1 < s.Length && s[i] == '$' && s[i + 1] == '(')
                {
                    cnt++;
                    i++;
                }
                else if (cnt > 0 && s[i] == '(')
                {
                    cnt++;
                }
                else if (cnt > 0 && s[i] == ')')
                {
                    cnt--;
                }
                else if (cnt == 0)
                {
                    res = res + s[i];
                }
            }
            return res;
        }
    }
}
