/*
 * ISO 8601 week number and week-based year, placed in System.Globalization so callers resolve it
 * there. A raw week is computed from the day of the year and a Monday-first weekday. It moves into
 * the previous year below 1, and into the next year above that year's 52 or 53 weeks.
 */
namespace System.Globalization;

/// <summary>ISO 8601 week numbering (System.Globalization.ISOWeek of .NET Core), absent on net48.</summary>
internal static class ISOWeek
{
    public static int GetWeekOfYear(DateTime date)
    {
        // Example: 2021-01-01 is a Friday (5), so (1 − 5 + 10) / 7 = 0, and the date falls in week
        // 53 of 2020.
        var semana = (date.DayOfYear - DiaDaSemana(date) + 10) / 7;
        if (semana < 1) return SemanasNoAno(date.Year - 1);
        return semana > SemanasNoAno(date.Year) ? 1 : semana;
    }

    public static int GetYear(DateTime date)
    {
        var semana = (date.DayOfYear - DiaDaSemana(date) + 10) / 7;
        if (semana < 1) return date.Year - 1;
        return semana > SemanasNoAno(date.Year) ? date.Year + 1 : date.Year;
    }

    static int DiaDaSemana(DateTime date) => date.DayOfWeek == DayOfWeek.Sunday ? 7 : (int)date.DayOfWeek;

    static int SemanasNoAno(int ano)
    {
        static int P(int y) => (y + y / 4 - y / 100 + y / 400) % 7;
        // P gives the weekday of 31 December, with 0 for Sunday. A year has 53 weeks when it ends
        // on a Thursday or the year before ended on a Wednesday.
        return P(ano) == 4 || P(ano - 1) == 3 ? 53 : 52;
    }
}
