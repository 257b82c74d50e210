namespace TradingOverlay.Design;

/// <summary>Which way a change goes; Unknown while there is nothing to compare against.</summary>
public enum Direction { Unknown, Flat, Up, Down }

/// <summary>Which tag colour a row's data-condition tag is drawn in; None draws no tag.</summary>
public enum TagKind { None, Muted, Error, Stale, Backup, Delayed }
