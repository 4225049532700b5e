using System.CodeDom.Compiler;
using System.Configuration;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace Sage.Integration.Diagnostics.Properties
{
  [GeneratedCode("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "8.0.0.0")]
  internal sealed class Settings : ApplicationSettingsBase
  {
    private static Settings defaultInstance = ((Settings)(Synchronized(new Settings())));

    public static Settings Default
    {
      get
      {
        return defaultInstance;
      }
    }

    [ApplicationScopedSetting]
    [DebuggerNonUserCode]
    [DefaultSettingValue("True")]
    public bool EnableServer
    {
      get
      {
        return ((bool)(this["EnableServer"]));
      }
    }

    [DebuggerNonUserCode]
    [DefaultSettingValue("True")]
    [ApplicationScopedSetting]
    public bool EnableMessaging
    {
      get
      {
        return ((bool)(this["EnableMessaging"]));
      }
    }

    [ApplicationScopedSetting]
    [DefaultSettingValue("True")]
    [DebuggerNonUserCode]
    public bool EnableAdapter
    {
      get
      {
        return ((bool)(this["EnableAdapter"]));
      }
    }

    [DefaultSettingValue("True")]
    [ApplicationScopedSetting]
    [DebuggerNonUserCode]
    public bool EnableRegistration
    {
      get
      {
        return ((bool)(this["EnableRegistration"]));
      }
    }

    [ApplicationScopedSetting]
    [DefaultSettingValue("True")]
    [DebuggerNonUserCode]
    public bool EnableConversion
    {
      get
      {
        return ((bool)(this["EnableConversion"]));
      }
    }

    [ApplicationScopedSetting]
    [DefaultSettingValue("True")]
    [DebuggerNonUserCode]
    public bool EnableService
    {
      get
      {
        return ((bool)(this["EnableService"]));
      }
    }

    [DefaultSettingValue("True")]
    [DebuggerNonUserCode]
    [ApplicationScopedSetting]
    public bool EnableInstall
    {
      get
      {
        return ((bool)(this["EnableInstall"]));
      }
    }

    [ApplicationScopedSetting]
    [DefaultSettingValue("True")]
    [DebuggerNonUserCode]
    public bool EnableConsumer
    {
      get
      {
        return ((bool)(this["EnableConsumer"]));
      }
    }
  }
}
