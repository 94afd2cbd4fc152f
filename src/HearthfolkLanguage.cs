/*
 * Interface language choices: Auto followed by eight named languages.
 */
using BepInEx;
using BepInEx.Configuration;

namespace Hearthfolk;

internal enum HearthfolkLanguage
{
    Auto,
    English,
    Italian,
    French,
    German,
    Russian,
    Chinese,
    Japanese,
    Korean,
}
