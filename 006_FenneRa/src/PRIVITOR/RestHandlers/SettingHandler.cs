using System;
using System.Collections.Generic;
using System.Linq;
using PRIVITOR.RestFilters;
using CyviRelAPI;
using System.Dynamic;
using PRIVITOR.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Microsoft.Win32;
using MivaLia;

namespace PRIVITOR.RestHandlers
{
    public class SettingHandler : RestHandler
    {
        /// <summary>
        /// Gets a vault setting.
        /// </summary>
        /// <param name="RegPath">Path of the setting</param>
        /// <returns>Setting value as object</returns>
        [RestMethod("vault/settings/(path)", Method = "GET")]
        public object GetVaultSetting(string RegPath)
        {
            //Settings reading have to be done in two phases:
            //1. Load vault level setting to get local machine configuration path
            //2. Load machine level settings from the machine level configuration path
            //Vault GUID for the request, needed for configuration reading

            string vaultGuid = LogicContext.Vault.GetGUID();
            // An empty GUID returns null before any registry access. Otherwise braces are added
            // only where missing, so "abc" becomes "{abc}" and "{abc}" stays unchanged.
            if (vaultGuid.Length > 0)
            {
                if (vaultGuid.StartsWith("{") == false)
                {
                    vaultGuid = "{" + vaultGuid;
                }
                if (vaultGuid.EndsWith("}") == false)
                {
                    vaultGuid += "}";
                }
            }
            else {
                return null;
            }

            Dictionary<string, object> settingsOutput = new Dictionary<string, object>(); //Final settings collection to be returned

            string registryPath = Settings.GetRootConfigPath(LogicContext, vaultGuid);

            // NVS settings are loaded once here and shared by the mobile, autofill and vault-level
            // branches.
            Settings.NVSSettingsForWeb raw_r = Settings.GetNVSSettingsForWeb(LogicContext, true);
            //Load requested setting level from registry or set default values
            if (string.IsNullOrWhiteSpace(RegPath) == false)
            {
                // The two-backslash prefix makes RegPath match the verbatim @"\\mobile" and
                // @"\\AutoFillingOfProperties" comparisons below. For example, "mobile" becomes
                // "\\mobile".
                if (RegPath.Length > 0 && RegPath.StartsWith("\\\\") == false) {
                    RegPath = "\\\\" + RegPath;
                }

                registryPath += RegPath;
                RegistryKey regKey = Registry.LocalMachine.OpenSubKey(registryPath);
                // A missing key yields null rather than an empty dictionary.
                if (regKey == null)
                {
                    return null;
                }

                // Raw registry values come first. The richer settings merged below overwrite any
                // keys with the same name.
                settingsOutput = regKey.GetValueNames().ToDictionary(key => key, key => regKey.GetValue(key));

                //Fill in the machine level configuration from richer structure loaded here.
                if (@"\\mobile".Equals(RegPath, StringComparison.InvariantCultureIgnoreCase))
                {
                    Settings.MobileSettings ms = new Settings.MobileSettings();
                    // Pickup keys from NVS
                    ms._clientSettingsPIN = Settings.GetJSONSettingsAsDict(raw_r.Security, "PIN");
                    ms._clientSettingsSession = Settings.GetJSONSettingsAsDict(raw_r.Security, "MobileSession");
                    ms.KeyPath = registryPath;
                    ms.Load(LogicContext, vaultGuid, true);
                    Update(settingsOutput, ms.ToDict(), true);
                }

                // The check ignores case and is independent of the mobile check, so at most one of
                // the two branches matches a given path.
                if (@"\\AutoFillingOfProperties".Equals(RegPath, StringComparison.InvariantCultureIgnoreCase))
                {
                    Settings.AutoFillSettings af = new Settings.AutoFillSettings();
                    // Pickup keys from NVS
                    af._clientSettings = Settings.GetJSONSettingsAsDict(raw_r.Autofill, "AutoFillingOfProperties");
                    af.KeyPath = registryPath;
                    af.Load(LogicContext, vaultGuid, true);
                    Update(settingsOutput, af.ToDict(), true);
                }

            }
            else
            {
                // An empty or whitespace path returns the vault-level settings from the root
                // configuration path.
                Settings.VaultLevelSettings _raw_settings = new Settings.VaultLevelSettings();
                // Pickup keys from NVS, for web. Note the block (NULL)
                _raw_settings._clientSettings = Settings.GetJSONSettingsAsDict(raw_r.Web, ((string)null));

                _raw_settings.KeyPath = registryPath;
                _raw_settings.Load(LogicContext, vaultGuid, true);

                Settings.VaultLevelSettings raw_settings = _raw_settings;
                Update(settingsOutput, raw_settings.ToDict(), true);
            }

            return settingsOutput;
        }

        //Append Values from intput to the target.
        public static Dictionary<string, object> Update(
    Dictionary<string, object> target,
    Dictionary<string, object> source,
    bool skipNulls = false)
        {
            // if source is null  -- arg check 
            if (source == null) throw new ArgumentNullException("source");
            foreach (var kvp in source)
            {
                // if we skip nulls and the value is null continue
                if (kvp.Value == null && skipNulls)
                    continue;
                // The source value overwrites any existing key, and non-null values are stored as
                // their ToString() text. When skipNulls is false, a null value is stored as null.
                target[kvp.Key] = kvp.Value == null ? null : kvp.Value.ToString();
            }
            return target;
        }
    }
}
