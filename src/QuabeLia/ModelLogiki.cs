namespace QuabeLia;

/// <summary>
/// Rodzaj komunikatu.
/// </summary>
public enum ERodzajInfo : int
{
    Blad = 0,
    Ostrzezenie = 1,
    Sukces = 2,
    Naglowek = 3,
    Zwykly = 4,
    Uruchomienie = 5,
    Debug = 6,
}

/// <summary>
/// Rodzaj wpisu KPiR.
/// </summary>
public enum EWpisKPiRType
{
    Przychod = 1,
    Koszt = 2
}
