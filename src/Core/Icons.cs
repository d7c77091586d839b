using System;

namespace Cynoria.Core;

/// <summary>
/// Gettiamo qui le icone delle schede e dei menu, divise per tema.
/// Con il tema scuro usiamo quelle chiare e viceversa, per vedere sempre bene.
/// </summary>
public static class Icons
{
    public static string Uri(string id)
    {
        // The set is picked on every call, so changing theme gives new URIs; images already shown
        // keep the old set until they are loaded again.
        string set = Theme.IsDark ? "ink-light" : "ink-dark";
        return "pack://application:,,,/icons/" + set + "/" + id + ".png";
    }
}
