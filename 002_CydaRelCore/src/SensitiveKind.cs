/*
 * Three kinds, price, money and cost, with fixed numbers from zero.
 */
namespace CydaRel.Core;

public enum SensitiveKind
{
    Price = 0,
    Money = 1,
    Cost = 2,
}
