/*
 * Lists month, quarter and year, numbered explicitly from zero.
 */
namespace CydaRel.Core;

public enum PeriodUnit
{
    Month = 0,
    Quarter = 1,
    Year = 2,
}
