namespace ObraNia.UI;

/// <summary>Secciones de la barra lateral, en su orden.</summary>
public enum Section
{
    Home, Cleaning, Apps, LargeFiles, Duplicates, Uninstaller, License, Settings
}
