/*
 * Stores window positions, the side panel's docking state and the entry button's visibility in an
 * XML configuration file kept per user and per Inventor version. UIRect converts a rectangle to
 * and from the four-number text that the file stores. UISettingsSection declares the stored
 * attributes and their defaults. InventorConnectUIConfiguration opens the file lazily, offers
 * typed read and write calls, and saves after each write. Every Read and Write goes through
 * GetUIConfigurationSection, which loads the file once and caches both the section and the
 * Configuration that _saveSection later writes through.
 */
using System;
using Inventor;
using System.Configuration;
using System.Windows.Forms;
using Environment = System.Environment;


namespace InventorConnect
{
    /// <summary>
    /// A plain rectangle with public fields. A new instance is all zeros, which
    /// ShowCollaborationWebView treats as "no saved size".
    /// </summary>
    public class UIRect
    {
        public int Top;
        public int Left;
        public int Height;
        public int Width;

        /// <summary>
        /// Produces the space-separated form Top Left Height Width. For example, Top 10, Left 20,
        /// Height 300 and Width 400 give "10 20 300 400", and Parse reads that same order back.
        /// </summary>
        public override string ToString()
        {
            string retValue = "";
            retValue += Top.ToString() + " ";
            retValue += Left.ToString() + " ";
            retValue += Height.ToString() + " ";
            retValue += Width.ToString();
            return retValue;
        }

        /// <summary>
        /// Accepts exactly four parts split on single spaces. "10  20 300 400", with a double
        /// space, gives five parts, so Parse returns false and leaves the fields unchanged. With
        /// four parts, Convert.ToInt32 throws on a non-numeric part, and any fields before that
        /// part have already been overwritten.
        /// </summary>
        public bool Parse(string str)
        {
            string[] numbers = str.Split(' ');
            if (numbers != null && numbers.Length == 4)
            {
                Top = Convert.ToInt32(numbers[0]);
                Left = Convert.ToInt32(numbers[1]);
                Height = Convert.ToInt32(numbers[2]);
                Width = Convert.ToInt32(numbers[3]);
                return true; 
            }
            return false;
        }
    }

    /// <summary>
    /// Holds each setting as an attribute. Positions are UIRect strings and the dock state is the
    /// integer value of a DockingStateEnum. A newly created section returns each property's
    /// DefaultValue.
    /// </summary>
    public class UISettingsSection : ConfigurationSection
    {
        public UISettingsSection()
            : base()
        {
        }

        [ConfigurationProperty("DockablePanelPosition", DefaultValue="0 0 0 0", IsRequired=true, IsKey=false)]
        public string DockablePanelPosition
        {
            get { return (string)this["DockablePanelPosition"]; }
            set { this["DockablePanelPosition"] = value; }
        }

        /// <summary>
        /// Written from a DockingStateEnum cast to int, and read back by casting the int to the
        /// enum.
        /// </summary>
        [ConfigurationProperty("DockablePanelDockState", DefaultValue=4, IsRequired=true, IsKey=false)]
        public int DockablePanelDockState
        {
            get { return (int)this["DockablePanelDockState"]; }
            set { this["DockablePanelDockState"] = value; }
        }

        [ConfigurationProperty("DesignShareDialogPosition", DefaultValue = "0 0 0 0", IsRequired = true, IsKey = false)]
        public string DesignShareDialogPosition
        {
            get { return (string)this["DesignShareDialogPosition"]; }
            set { this["DesignShareDialogPosition"] = value; }
        }

        [ConfigurationProperty("PreviewDialogPosition", DefaultValue = "0 0 0 0", IsRequired = true, IsKey = false)]
        public string PreviewDialogPosition
        {
            get { return (string)this["PreviewDialogPosition"]; }
            set { this["PreviewDialogPosition"] = value; }
        }

        [ConfigurationProperty("EntryButtonVisibility", DefaultValue = true, IsRequired = true, IsKey = false)]
        public bool EntryButtonVisibility
        {
            get { return (bool)this["EntryButtonVisibility"]; }
            set { this["EntryButtonVisibility"] = value; }
        }
    }

    /// <summary>
    /// Reads and writes UI settings through a lazily opened configuration file. It uses the add-in
    /// server only to get Inventor's display version, which becomes part of the file path.
    /// </summary>
    public class InventorConnectUIConfiguration
    {
        private const string _sectionName = "UISettingsSection";
        private readonly InventorConnectAddInServer _addInServer = null;
        private UISettingsSection _uiConfigSection = null;
        /// <summary>
        /// Set by GetUIConfigurationSection and used by _saveSection, so the section must be
        /// fetched before any save.
        /// </summary>
        private Configuration _config = null;

        public InventorConnectUIConfiguration(InventorConnectAddInServer addInServer)
        {
            _addInServer = addInServer;
        }

        /// <summary>
        /// Returns the cached section once a load has succeeded. Otherwise it builds the path from
        /// the user's roaming application-data folder, a subfolder named with Inventor's display
        /// version, and InventorConnectUIConfiguration.config, then opens that path as a mapped exe
        /// configuration.
        /// </summary>
        private UISettingsSection GetUIConfigurationSection()
        {
            if (_uiConfigSection != null)
            {
                return _uiConfigSection;
            }

            string userAppData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            userAppData += "\\Autodesk\\Inventor "; userAppData += _addInServer.GetInventorApp().SoftwareVersion.DisplayVersion;

            ExeConfigurationFileMap configFileMap = new ExeConfigurationFileMap();
            configFileMap.ExeConfigFilename = userAppData + "\\InventorConnectUIConfiguration.config";
            Configuration config = ConfigurationManager.OpenMappedExeConfiguration(configFileMap, ConfigurationUserLevel.None );
            _config = config;

            if (config != null)
            {
              _uiConfigSection = config.GetSection(_sectionName) as UISettingsSection;
              // When the file has no section with this name, a new section holding the default
              // values is added to the configuration. Later writes then have a section to change,
              // and Save can store it.
              if (_uiConfigSection == null)
              {
                  _uiConfigSection = new UISettingsSection();
                  config.Sections.Add(_sectionName, _uiConfigSection);
              }
              else
              {
                  _uiConfigSection = config.GetSection(_sectionName) as UISettingsSection;
              }

            }
            return _uiConfigSection;
        }

        /// <summary>
        /// Both arguments are ref, so callers pass in their own defaults. They stay as they were if
        /// no section could be loaded, and the rectangle keeps its previous values when the stored
        /// text is not four parts.
        /// </summary>
        public void ReadDockablePanelSetting(ref DockingStateEnum dockState, ref UIRect rect)
        {
            UISettingsSection uiConfigSection = GetUIConfigurationSection();
            if (uiConfigSection != null)
            {
                dockState = (DockingStateEnum)uiConfigSection.DockablePanelDockState;
                string strPos = uiConfigSection.DockablePanelPosition;
                rect.Parse(strPos);
            }
        }

        public void WriteDockablePanelSetting(DockingStateEnum dockState, UIRect rect)
        {
            UISettingsSection uiConfigSection = GetUIConfigurationSection();
            if (uiConfigSection != null)
            {
                uiConfigSection.DockablePanelPosition = rect.ToString();
                uiConfigSection.DockablePanelDockState = (int)dockState;
                _saveSection();
            }
        }

        public void ReadDesignShareDialogSetting(ref UIRect rect)
        {
            UISettingsSection uiConfigSection = GetUIConfigurationSection();
            if (uiConfigSection != null)
            {
                string strPos = uiConfigSection.DesignShareDialogPosition;
                rect.Parse(strPos);
            }
        }

        public void WriteDesignShareDialogSetting(UIRect rect)
        {
            UISettingsSection uiConfigSection = GetUIConfigurationSection();
            if (uiConfigSection != null)
            {
                uiConfigSection.DesignShareDialogPosition = rect.ToString();
                _saveSection();
            }
        }

        public void ReadPreviewDialogSetting(ref UIRect rect)
        {
            UISettingsSection uiConfigSection = GetUIConfigurationSection();
            if (uiConfigSection != null)
            {
                string strPos = uiConfigSection.PreviewDialogPosition;
                rect.Parse(strPos);
            }
        }

        public void WritePreviewDialogSetting(UIRect rect)
        {
            UISettingsSection uiConfigSection = GetUIConfigurationSection();
            if (uiConfigSection != null)
            {
                uiConfigSection.PreviewDialogPosition = rect.ToString();
                _saveSection();
            }
        }

        /// <summary>
        /// Leaves bShow unchanged when no section is available.
        /// </summary>
        public void ReadEntryButtonVisibility( ref Boolean bShow )
        {
            UISettingsSection uiConfigSection = GetUIConfigurationSection();
            if (uiConfigSection != null)
            {
                bShow = uiConfigSection.EntryButtonVisibility;
            }
        }
        public void WriteEntryButtonVisibility(Boolean bShow )
        {
            UISettingsSection uiConfigSection = GetUIConfigurationSection();
            if (uiConfigSection != null)
            {
                uiConfigSection.EntryButtonVisibility = bShow;
                _saveSection();
            }
        }

        /// <summary>
        /// Writes only the modified entries back to the mapped file, then refreshes the section in
        /// ConfigurationManager. Any exception from saving is swallowed, so after a failed save the
        /// new values stay in memory for this session but do not reach the file.
        /// </summary>
        private void _saveSection()
        {
            UISettingsSection uiConfigSection = GetUIConfigurationSection();
            if (uiConfigSection == null)
            {
                return;
            }

            try 
            {
                _config.Save(ConfigurationSaveMode.Modified);
                ConfigurationManager.RefreshSection(_sectionName);
            }
            catch
            {
            }

        }
    }
}
