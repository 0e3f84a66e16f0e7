/*
 * SKUs with fixed values: ProMonthly is 0 and ProAnnual is 1.
 */
namespace VulcanShared.Model;

public enum WelreLioSku
{
    ProMonthly = 0,
    ProAnnual = 1,
}
