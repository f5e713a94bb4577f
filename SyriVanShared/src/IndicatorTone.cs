namespace SyriVan.Shared;

/// <summary>Estado local visible del Host, incluso para actualizadores y consentimiento.</summary>
public enum IndicatorTone { Gray, Red, Green }
