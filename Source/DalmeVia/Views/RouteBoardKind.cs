namespace DalmeVia.Views;

/// <summary>Whether the picks of the route board hold for this session or also become the default.</summary>
public enum RouteBoardKind { Session, Default }
