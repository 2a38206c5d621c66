namespace DraneZa.Server;

/// <summary>
/// Typy sabotáží
/// </summary>
public enum SabotageType
{
    CommsBlackout,      // Zhasne mapa/radar
    CriticalMeltdown    // Kritická událost s časem na opravu
}

/// <summary>
/// Stav sabotáže na mapě
/// </summary>
public enum SabotageState
{
    Inactive,   // Není aktivní
    Active,     // Aktivní, čeká na reakci
    Repaired    // Opravena
}
