namespace GD500Simulator;

/// <summary>UI 언어.</summary>
public enum Lang { KR, EN }
