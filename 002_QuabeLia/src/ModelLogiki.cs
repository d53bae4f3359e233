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
}

/// <summary>
/// Rodzaj wpisu KPiR.
/// </summary>
public enum EWpisKPiRType
{
    Przychody = 1,
    Koszty = 2
}
