namespace BradaBex.Core;

/// <summary>Coarse lifecycle state of an ARK dedicated server.</summary>
public enum SrvState { Stopped, Starting, Loading, Running, Stopping, Crashed, Unknown, External }

/// <summary>Display value type of an editable setting, used by the settings UI.</summary>
public enum SettingType { Bool, Float, Int, String }

/// <summary>Which ARK config file a setting lives in.</summary>
public enum IniFileKind { GameUserSettings, GameIni }

/// <summary>Result of a direct A2S_INFO reachability probe.</summary>
public enum OnlineState { NotOnline, Online, ServerOffline, Unknown }

/// <summary>Kind of admin action sent to a server.</summary>
public enum ActionKind { Broadcast, Kick, Ban, Unban, GiveItem, Teleport, Raw }

/// <summary>Whether a server is currently busy.</summary>
public enum BusyProbe { Idle, Busy, Unknown }
