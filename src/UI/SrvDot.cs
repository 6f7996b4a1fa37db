namespace BradaBex.UI;

/// <summary>Tab colour.</summary>
public enum SrvDot { Green, Red, Orange, Gray }
