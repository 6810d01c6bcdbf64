// Stand-in for Autodesk's RevitAddInUtility: the Revit versions that the add-in supports.
namespace Autodesk.RevitAddIns
{
    /// <summary>
    /// Версия Revit.
    /// </summary>
    public enum RevitVersion
    {
        Revit2016,
        Revit2017,
        Revit2018,
        Revit2019,
        Revit2020,
        Revit2021,
        Revit2022,
        Revit2023,
        Revit2024,
        Revit2025
    }
}
