/*
 * Holds an edited site list, passwords to store and credential ids to remove, writes them through
 * the shell, and returns the site to select afterwards.
 */
using XFtp.App.ViewModels;
using XFtp.Core.Sites;

namespace XFtp.App;

internal sealed record SiteManagerChanges(
    IReadOnlyList<SiteProfile> Sites,
    IReadOnlyDictionary<string, string> Passwords,
    IReadOnlyList<string> DeletedCredentialIds,
    string? ConnectSiteId)
{
    public async Task<SiteProfile?> ApplyAsync(ShellViewModel shell, string previousId, CancellationToken ct)
    {
        shell.Sites.Clear();
        foreach (var profile in Sites) shell.Sites.Add(profile);
        await shell.SaveSitesAsync(ct);

        // Saves run before deletes, so an id present in both ends up deleted.
        foreach (var (id, secret) in Passwords) await shell.SaveCredentialAsync(id, secret, ct);
        foreach (var id in DeletedCredentialIds) await shell.DeleteCredentialAsync(id, ct);

        var selectedId = ConnectSiteId ?? previousId;
        // If no site matches, the first site is returned, or null when the list is empty.
        return shell.Sites.FirstOrDefault(site => site.Id == selectedId) ?? shell.Sites.FirstOrDefault();
    }
}
