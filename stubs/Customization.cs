// Stand-in for the CAD host's customization library (Autodesk.AutoCAD.Customization): only the members
// that the plug-in calls, over a plain XML file format of this stand-in's own, not the host's .cuix.
// The root element is a CustomizationSection; each element below it is named after the class that it
// holds, with that class's values as attributes. Save writes all of it back, so a file that is loaded
// and saved again holds the same. Ribbon items and references take their parent in the constructor
// but are added to it by the caller; macro groups, macros, menus, menu items and workspace menus add
// themselves to their parent's collection.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Xml.Linq;

namespace Autodesk.AutoCAD.Customization
{
    public class CustomizationSection
    {
        private readonly MenuGroup menuGroup = new MenuGroup();
        private readonly Collection<string> partialCuiFiles = new Collection<string>();
        private readonly Collection<Workspace> workspaces = new Collection<Workspace>();

        public CustomizationSection()
        {
        }

        public CustomizationSection(string fileName)
        {
            CUIFileName = fileName;
            XElement root = XElement.Load(fileName);
            MenuGroupName = (string)root.Attribute("MenuGroupName");
            foreach (XElement element in root.Elements())
            {
                switch (element.Name.LocalName)
                {
                    case "MacroGroup":
                        MacroGroup.Read(element, menuGroup);
                        break;
                    case "PopMenu":
                        PopMenu.Read(element, menuGroup);
                        break;
                    case "RibbonTabSource":
                        menuGroup.RibbonRoot.RibbonTabSources.Add(RibbonTabSource.Read(element, menuGroup.RibbonRoot));
                        break;
                    case "RibbonPanelSource":
                        menuGroup.RibbonRoot.RibbonPanelSources.Add(RibbonPanelSource.Read(element, menuGroup.RibbonRoot));
                        break;
                    case "PartialCuiFile":
                        partialCuiFiles.Add(element.Value);
                        break;
                    case "Workspace":
                        workspaces.Add(Workspace.Read(element));
                        break;
                }
            }
        }

        public string MenuGroupName
        {
            get { return menuGroup.Name; }
            set { menuGroup.Name = value; }
        }

        public MenuGroup MenuGroup
        {
            get { return menuGroup; }
        }

        public Collection<string> PartialCuiFiles
        {
            get { return partialCuiFiles; }
        }

        public Collection<Workspace> Workspaces
        {
            get { return workspaces; }
        }

        /// <summary>The file that this section was loaded from or last saved to.</summary>
        public string CUIFileName { get; private set; }

        public void Save()
        {
            SaveAs(CUIFileName);
        }

        public void SaveAs(string fileName)
        {
            CUIFileName = fileName;
            new XElement("CustomizationSection",
                CuiXml.Attribute("MenuGroupName", MenuGroupName),
                menuGroup.MacroGroups.Select(group => group.ToXml()),
                menuGroup.PopMenus.Select(menu => menu.ToXml()),
                menuGroup.RibbonRoot.RibbonTabSources.Select(tab => tab.ToXml()),
                menuGroup.RibbonRoot.RibbonPanelSources.Select(panel => panel.ToXml()),
                partialCuiFiles.Select(path => new XElement("PartialCuiFile", path)),
                workspaces.Select(workspace => workspace.ToXml())).Save(fileName);
        }
    }

    public class MenuGroup
    {
        private readonly Collection<PopMenu> popMenus = new Collection<PopMenu>();
        private readonly Collection<MacroGroup> macroGroups = new Collection<MacroGroup>();
        private readonly RibbonRoot ribbonRoot = new RibbonRoot();

        internal MenuGroup()
        {
        }

        public string Name { get; set; }

        public Collection<PopMenu> PopMenus
        {
            get { return popMenus; }
        }

        public Collection<MacroGroup> MacroGroups
        {
            get { return macroGroups; }
        }

        public RibbonRoot RibbonRoot
        {
            get { return ribbonRoot; }
        }
    }

    // ------------------------------------------------ Macros ------------------------------------------------

    public enum MacroType
    {
        Any
    }

    public class MacroGroup
    {
        private readonly Collection<MenuMacro> menuMacros = new Collection<MenuMacro>();

        public MacroGroup(string name, MenuGroup menuGroup)
        {
            Name = name;
            menuGroup.MacroGroups.Add(this);
        }

        public string Name { get; set; }

        public Collection<MenuMacro> MenuMacros
        {
            get { return menuMacros; }
        }

        /// <summary>Creates a macro with the given element id and adds it to this group.</summary>
        public MenuMacro CreateMenuMacro(string name, string command, string tag, string helpString, MacroType type, string smallImage, string largeImage, string elementId)
        {
            MenuMacro menuMacro = new MenuMacro(new Macro { Name = name, Command = command, HelpString = helpString, SmallImage = smallImage, LargeImage = largeImage });
            menuMacro.ElementID = elementId;
            menuMacros.Add(menuMacro);
            return menuMacro;
        }

        internal XElement ToXml()
        {
            return new XElement("MacroGroup", CuiXml.Attribute("Name", Name), menuMacros.Select(menuMacro => new XElement("MenuMacro",
                CuiXml.Attribute("ElementID", menuMacro.ElementID),
                CuiXml.Attribute("Name", menuMacro.macro.Name),
                CuiXml.Attribute("Command", menuMacro.macro.Command),
                CuiXml.Attribute("HelpString", menuMacro.macro.HelpString),
                CuiXml.Attribute("SmallImage", menuMacro.macro.SmallImage),
                CuiXml.Attribute("LargeImage", menuMacro.macro.LargeImage))));
        }

        internal static void Read(XElement element, MenuGroup menuGroup)
        {
            MacroGroup macroGroup = new MacroGroup((string)element.Attribute("Name"), menuGroup);
            foreach (XElement macro in element.Elements("MenuMacro"))
            {
                macroGroup.CreateMenuMacro((string)macro.Attribute("Name"), (string)macro.Attribute("Command"), null, (string)macro.Attribute("HelpString"),
                    MacroType.Any, (string)macro.Attribute("SmallImage"), (string)macro.Attribute("LargeImage"), (string)macro.Attribute("ElementID"));
            }
        }
    }

    public class MenuMacro
    {
        public readonly Macro macro;

        internal MenuMacro(Macro macro)
        {
            this.macro = macro;
        }

        public string ElementID { get; set; }
    }

    public class Macro
    {
        public string Name { get; set; }
        public string Command { get; set; }
        public string HelpString { get; set; }
        public string SmallImage { get; set; }
        public string LargeImage { get; set; }
    }

    // ------------------------------------------------ Menus ------------------------------------------------

    public class PopMenu
    {
        private readonly Collection<PopMenuEntry> popMenuItems = new Collection<PopMenuEntry>();

        /// <summary>A menu made here is a top-level (menu-bar) menu of the menu group, which holds it.</summary>
        public PopMenu(string name, StringCollection aliases, string tag, MenuGroup menuGroup)
        {
            Name = name;
            Aliases = aliases ?? new StringCollection();
            MenuGroup = menuGroup;
            TopLevelMenu = true;
            menuGroup.PopMenus.Add(this);
        }

        public string Name { get; set; }
        public string ElementID { get; set; }
        public bool TopLevelMenu { get; private set; }
        internal StringCollection Aliases { get; private set; }
        internal MenuGroup MenuGroup { get; private set; }

        public Collection<PopMenuEntry> PopMenuItems
        {
            get { return popMenuItems; }
        }

        internal XElement ToXml()
        {
            return new XElement("PopMenu", CuiXml.Attribute("ElementID", ElementID), CuiXml.Attribute("Name", Name),
                new XAttribute("TopLevelMenu", TopLevelMenu), CuiXml.Aliases(Aliases), popMenuItems.Select(item => item.ToXml()));
        }

        internal static void Read(XElement element, MenuGroup menuGroup)
        {
            PopMenu menu = new PopMenu((string)element.Attribute("Name"), CuiXml.ReadAliases(element), null, menuGroup);
            menu.ElementID = (string)element.Attribute("ElementID");
            menu.TopLevelMenu = (bool?)element.Attribute("TopLevelMenu") ?? false;
            foreach (XElement item in element.Elements())
            {
                if (item.Name.LocalName == "PopMenuRef")
                {
                    menu.popMenuItems.Add(new PopMenuRef((string)item.Attribute("MenuReference")));
                }
                else if (item.Name.LocalName == "PopMenuItem")
                {
                    PopMenuItem menuItem = new PopMenuItem(menu, -1);
                    menuItem.Name = (string)item.Attribute("Name");
                    menuItem.MacroID = (string)item.Attribute("MacroID");
                    menuItem.IsSeparator = (bool?)item.Attribute("IsSeparator") ?? false;
                }
            }
        }
    }

    /// <summary>An entry of a menu: a command item or a submenu.</summary>
    public abstract class PopMenuEntry
    {
        internal abstract XElement ToXml();
    }

    public class PopMenuItem : PopMenuEntry
    {
        private readonly PopMenu menu;

        /// <summary>Puts the new item into the menu at the index; -1 appends it.</summary>
        public PopMenuItem(PopMenu menu, int index)
        {
            this.menu = menu;
            menu.PopMenuItems.Insert(index < 0 ? menu.PopMenuItems.Count : index, this);
        }

        public string Name { get; set; }
        public string MacroID { get; set; }
        public bool IsSeparator { get; internal set; }

        /// <summary>The item's own label; empty, never null, when it has none.</summary>
        public string DisplayName
        {
            get { return Name ?? ""; }
        }

        /// <summary>The macro of the item's MacroID in its menu group's macro groups, else null.</summary>
        public MenuMacro MenuMacroReference
        {
            get { return menu.MenuGroup.MacroGroups.SelectMany(group => group.MenuMacros).FirstOrDefault(macro => macro.ElementID == MacroID); }
        }

        internal override XElement ToXml()
        {
            return new XElement("PopMenuItem", CuiXml.Attribute("Name", Name), CuiXml.Attribute("MacroID", MacroID), IsSeparator ? new XAttribute("IsSeparator", true) : null);
        }
    }

    /// <summary>A submenu: the element id of a menu in this file or another.</summary>
    public class PopMenuRef : PopMenuEntry
    {
        internal PopMenuRef(string menuReference)
        {
            MenuReference = menuReference;
        }

        public string MenuReference { get; private set; }

        internal override XElement ToXml()
        {
            return new XElement("PopMenuRef", CuiXml.Attribute("MenuReference", MenuReference));
        }
    }

    // ------------------------------------------------ Ribbon ------------------------------------------------

    public enum RibbonButtonStyle
    {
        LargeWithText
    }

    public class RibbonRoot
    {
        private readonly Collection<RibbonTabSource> ribbonTabSources = new Collection<RibbonTabSource>();
        private readonly Collection<RibbonPanelSource> ribbonPanelSources = new Collection<RibbonPanelSource>();

        internal RibbonRoot()
        {
        }

        public Collection<RibbonTabSource> RibbonTabSources
        {
            get { return ribbonTabSources; }
        }

        public Collection<RibbonPanelSource> RibbonPanelSources
        {
            get { return ribbonPanelSources; }
        }
    }

    /// <summary>What a ribbon tab and a ribbon panel share: their names and ids.</summary>
    public abstract class RibbonSource
    {
        public string Name { get; set; }
        public string Text { get; set; }
        public string Id { get; set; }
        public string ElementID { get; set; }

        internal XElement SourceXml(params object[] content)
        {
            return new XElement(GetType().Name, CuiXml.Attribute("ElementID", ElementID), CuiXml.Attribute("Id", Id), CuiXml.Attribute("Name", Name), CuiXml.Attribute("Text", Text), content);
        }

        internal void ReadSource(XElement element)
        {
            ElementID = (string)element.Attribute("ElementID");
            Id = (string)element.Attribute("Id");
            Name = (string)element.Attribute("Name");
            Text = (string)element.Attribute("Text");
        }
    }

    public class RibbonTabSource : RibbonSource
    {
        private readonly StringCollection aliases = new StringCollection();
        private readonly Collection<RibbonPanelSourceReference> items = new Collection<RibbonPanelSourceReference>();

        public RibbonTabSource(RibbonRoot root)
        {
        }

        public StringCollection Aliases
        {
            get { return aliases; }
        }

        /// <summary>The references to the panels that the tab shows.</summary>
        public Collection<RibbonPanelSourceReference> Items
        {
            get { return items; }
        }

        internal XElement ToXml()
        {
            return SourceXml(CuiXml.Aliases(aliases),
                items.Select(reference => new XElement("RibbonPanelSourceReference", CuiXml.Attribute("ElementID", reference.ElementID), CuiXml.Attribute("PanelId", reference.PanelId))));
        }

        internal static RibbonTabSource Read(XElement element, RibbonRoot root)
        {
            RibbonTabSource tab = new RibbonTabSource(root);
            tab.ReadSource(element);
            foreach (string alias in CuiXml.ReadAliases(element))
            {
                tab.aliases.Add(alias);
            }
            foreach (XElement reference in element.Elements("RibbonPanelSourceReference"))
            {
                RibbonPanelSourceReference panelRef = new RibbonPanelSourceReference(tab);
                panelRef.ElementID = (string)reference.Attribute("ElementID");
                panelRef.PanelId = (string)reference.Attribute("PanelId");
                tab.items.Add(panelRef);
            }
            return tab;
        }
    }

    /// <summary>A tab's reference to a panel, by the panel's ElementID.</summary>
    public class RibbonPanelSourceReference
    {
        public RibbonPanelSourceReference(RibbonTabSource tab)
        {
        }

        public string PanelId { get; set; }
        public string ElementID { get; set; }
    }

    public class RibbonPanelSource : RibbonSource
    {
        private readonly Collection<RibbonItem> items = new Collection<RibbonItem>();

        public RibbonPanelSource(RibbonRoot root)
        {
        }

        /// <summary>The panel's rows.</summary>
        public Collection<RibbonItem> Items
        {
            get { return items; }
        }

        internal XElement ToXml()
        {
            return SourceXml(items.Select(item => item.ToXml()));
        }

        internal static RibbonPanelSource Read(XElement element, RibbonRoot root)
        {
            RibbonPanelSource panel = new RibbonPanelSource(root);
            panel.ReadSource(element);
            RibbonItem.ReadItems(element, panel.items);
            return panel;
        }
    }

    /// <summary>An item of a panel, row or row panel.</summary>
    public abstract class RibbonItem
    {
        internal abstract XElement ToXml();

        internal static void ReadItems(XElement element, Collection<RibbonItem> items)
        {
            foreach (XElement child in element.Elements())
            {
                if (child.Name.LocalName == "RibbonCommandButton")
                {
                    RibbonCommandButton button = new RibbonCommandButton(null);
                    button.Text = (string)child.Attribute("Text");
                    button.MacroID = (string)child.Attribute("MacroID");
                    button.ButtonStyle = (RibbonButtonStyle)System.Enum.Parse(typeof(RibbonButtonStyle), (string)child.Attribute("ButtonStyle"));
                    button.KeyTip = (string)child.Attribute("KeyTip");
                    button.TooltipTitle = (string)child.Attribute("TooltipTitle");
                    items.Add(button);
                }
                else
                {
                    RibbonItemContainer container = child.Name.LocalName == "RibbonRow" ? (RibbonItemContainer)new RibbonRow() : new RibbonRowPanel(null);
                    ReadItems(child, container.Items);
                    items.Add(container);
                }
            }
        }
    }

    /// <summary>A ribbon item that holds other items: a row, or a row panel inside a row.</summary>
    public abstract class RibbonItemContainer : RibbonItem
    {
        private readonly Collection<RibbonItem> items = new Collection<RibbonItem>();

        public Collection<RibbonItem> Items
        {
            get { return items; }
        }

        internal override XElement ToXml()
        {
            return new XElement(GetType().Name, items.Select(item => item.ToXml()));
        }
    }

    public class RibbonRow : RibbonItemContainer
    {
    }

    public class RibbonRowPanel : RibbonItemContainer
    {
        public RibbonRowPanel(RibbonPanelSource panel)
        {
        }
    }

    public class RibbonCommandButton : RibbonItem
    {
        public RibbonCommandButton(RibbonRow row)
        {
        }

        public string Text { get; set; }
        public string MacroID { get; set; }
        public RibbonButtonStyle ButtonStyle { get; set; }
        public string KeyTip { get; set; }
        public string TooltipTitle { get; set; }

        internal override XElement ToXml()
        {
            return new XElement("RibbonCommandButton", CuiXml.Attribute("Text", Text), CuiXml.Attribute("MacroID", MacroID), new XAttribute("ButtonStyle", ButtonStyle),
                CuiXml.Attribute("KeyTip", KeyTip), CuiXml.Attribute("TooltipTitle", TooltipTitle));
        }
    }

    // ------------------------------------------------ Workspaces ------------------------------------------------

    public class Workspace
    {
        private readonly WorkspaceRibbonRoot workspaceRibbonRoot = new WorkspaceRibbonRoot();
        private readonly Collection<WorkspacePopMenu> workspacePopMenus = new Collection<WorkspacePopMenu>();
        private string name;

        private Workspace()
        {
        }

        public WorkspaceRibbonRoot WorkspaceRibbonRoot
        {
            get { return workspaceRibbonRoot; }
        }

        /// <summary>The menus that the workspace shows in the menu bar, in order.</summary>
        public Collection<WorkspacePopMenu> WorkspacePopMenus
        {
            get { return workspacePopMenus; }
        }

        internal XElement ToXml()
        {
            return new XElement("Workspace", CuiXml.Attribute("Name", name),
                workspaceRibbonRoot.WorkspaceTabs.Select(tab => new XElement("WSRibbonTabSourceReference", CuiXml.Attribute("TabId", tab.TabId))),
                workspacePopMenus.Select(menu => new XElement("WorkspacePopMenu", CuiXml.Attribute("PopMenuID", menu.PopMenuID), new XAttribute("Display", menu.Display))));
        }

        internal static Workspace Read(XElement element)
        {
            Workspace workspace = new Workspace();
            workspace.name = (string)element.Attribute("Name");
            foreach (XElement tab in element.Elements("WSRibbonTabSourceReference"))
            {
                workspace.workspaceRibbonRoot.WorkspaceTabs.Add(new WSRibbonTabSourceReference((string)tab.Attribute("TabId")));
            }
            foreach (XElement menu in element.Elements("WorkspacePopMenu"))
            {
                new WorkspacePopMenu(workspace, (string)menu.Attribute("PopMenuID")).Display = (int?)menu.Attribute("Display") ?? 1;
            }
            return workspace;
        }
    }

    public class WorkspaceRibbonRoot
    {
        private readonly Collection<WSRibbonTabSourceReference> workspaceTabs = new Collection<WSRibbonTabSourceReference>();

        internal WorkspaceRibbonRoot()
        {
        }

        public Collection<WSRibbonTabSourceReference> WorkspaceTabs
        {
            get { return workspaceTabs; }
        }
    }

    /// <summary>A workspace's reference to a ribbon tab, by the tab's ElementID, in any file.</summary>
    public class WSRibbonTabSourceReference
    {
        internal WSRibbonTabSourceReference(string tabId)
        {
            TabId = tabId;
        }

        internal string TabId { get; private set; }

        public static WSRibbonTabSourceReference Create(RibbonTabSource tab)
        {
            return new WSRibbonTabSourceReference(tab.ElementID);
        }

        /// <summary>The caller adds the reference to the workspace itself; nothing here reads the parent.</summary>
        public void SetParent(WorkspaceRibbonRoot root)
        {
        }

        /// <summary>The tab of these sections that the reference refers to, else null.</summary>
        public RibbonTabSource FindTabSource(IEnumerable<CustomizationSection> sections)
        {
            return sections.SelectMany(section => section.MenuGroup.RibbonRoot.RibbonTabSources).FirstOrDefault(tab => tab.ElementID == TabId);
        }
    }

    /// <summary>A menu that a workspace shows, by the menu's ElementID; it adds itself to the workspace.</summary>
    public class WorkspacePopMenu
    {
        public WorkspacePopMenu(Workspace workspace, PopMenu menu) : this(workspace, menu.ElementID)
        {
        }

        internal WorkspacePopMenu(Workspace workspace, string popMenuId)
        {
            PopMenuID = popMenuId;
            workspace.WorkspacePopMenus.Add(this);
        }

        public string PopMenuID { get; private set; }
        public int Display { get; set; }
    }

    internal static class CuiXml
    {
        /// <summary>An attribute, or null (which XElement leaves out) when the value is null.</summary>
        internal static XAttribute Attribute(string name, string value)
        {
            return value == null ? null : new XAttribute(name, value);
        }

        internal static IEnumerable<XElement> Aliases(StringCollection aliases)
        {
            return aliases.Cast<string>().Select(alias => new XElement("Alias", alias));
        }

        internal static StringCollection ReadAliases(XElement element)
        {
            StringCollection aliases = new StringCollection();
            aliases.AddRange(element.Elements("Alias").Select(alias => alias.Value).ToArray());
            return aliases;
        }
    }
}
