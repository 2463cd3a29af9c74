using CueDirector.Models;

namespace CueDirector.Services;

/// <summary>
/// What the credits show and in which order, shared by the Credits editor preview, the Publish
/// preview and the rendered crawl (the drawing itself is in CreditsRenderService.Crawl.cs).
/// </summary>
public static partial class CreditsRenderService
{
    /// <summary>The final crawl's speed: the Publish preview's 40 px/s over its 420 px window, scaled to 1080.</summary>
    public const double CrawlPxPerSec = 40 * 1080 / 420.0;
    private const double MinCrawlSeconds = 6;

    // The template's categories (Cast, Production, Design, Crew) lead, in the template's order.
    private static readonly List<string> StandardOrder =
        CreditsProfile.CreateDefaultTemplate().Sections.Select(s => s.Name).ToList();

    /// <summary>Standard categories first in their usual order, then the show's own categories as added.</summary>
    public static IEnumerable<CreditsSection> OrderSections(List<CreditsSection> sections) =>
        sections.OrderBy(s =>
        {
            int i = StandardOrder.FindIndex(n => n.Equals(s.Name?.Trim(), StringComparison.OrdinalIgnoreCase));
            return i < 0 ? StandardOrder.Count : i;
        });

    /// <summary>
    /// The sections as they roll: ordered, keeping only roles with at least one person and sections
    /// with at least one such role. Returns copies; the profile is never changed. Null gives none.
    /// </summary>
    public static List<CreditsSection> BuildEffectiveSections(CreditsProfile? profile)
    {
        if (profile == null) return new();
        return OrderSections(profile.Sections)
            .Select(s => new CreditsSection
            {
                Name = s.Name,
                Roles = s.Roles.Where(r => r.People.Count > 0)
                    .Select(r => new CreditsRole
                    {
                        Name = r.Name,
                        People = r.People.Select(p => new CreditPerson { Name = p.Name, Part = p.Part }).ToList(),
                    })
                    .ToList(),
            })
            .Where(s => s.Roles.Count > 0)
            .ToList();
    }

    /// <summary>How long the crawl of an image this tall takes to roll through the frame (at least 6 s).</summary>
    public static double CrawlSeconds(double imageHeight, double frameHeight) =>
        Math.Max(MinCrawlSeconds, (imageHeight + frameHeight) / CrawlPxPerSec);
}
