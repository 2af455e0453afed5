global using Microsoft.Extensions.Logging;
global using NavigationEnums = GalraRix.Maui.Enumerations.NavigationEnums;
