/*
 * Four app themes, numbered zero to three in declared order.
 */
namespace WelvoVan.Services;

public enum AppTheme
{
    Monochrome,
    Blue,
    Light,
    Dark
}
