/*
 * Reads and writes certificate templates through the EF Core context, and every read also loads
 * each template's IssuingCa. Filtering and sorting run inside the database query. Each write calls
 * SaveChangesAsync at once, so each method commits on its own. Deletes check IsBuiltIn before
 * removing anything.
 */
using Microsoft.EntityFrameworkCore;
using Syvanex.TeldaBex.Core.Abstractions;
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Data.Repositories;

public sealed class TemplateRepository : ITemplateRepository
{
    private readonly TeldaBexDbContext _db;

    public TemplateRepository(TeldaBexDbContext db)
    {
        _db = db;
    }

    public Task<CertificateTemplate?> GetByIdAsync(Guid id, CancellationToken ct = default) =>
        _db.CertificateTemplates
            .Include(t => t.IssuingCa)
            .FirstOrDefaultAsync(t => t.Id == id, ct);

    public Task<CertificateTemplate?> GetByNameAsync(string name, CancellationToken ct = default)
    {
        // A null name becomes empty, and both sides are lowered inside the query, so "WebServer"
        // matches a stored "webserver".
        var lowered = (name ?? string.Empty).ToLower();
        return _db.CertificateTemplates
            .Include(t => t.IssuingCa)
            .FirstOrDefaultAsync(t => t.Name.ToLower() == lowered, ct);
    }

    public async Task<IReadOnlyList<CertificateTemplate>> GetAllAsync(CancellationToken ct = default) =>
        await _db.CertificateTemplates
            .Include(t => t.IssuingCa)
            .OrderBy(t => t.Name)
            .ToListAsync(ct);

    /// <summary>
    /// Only active templates are returned, sorted by name, and the result is loaded into a list
    /// before returning.
    /// </summary>
    public async Task<IReadOnlyList<CertificateTemplate>> GetActiveAsync(CancellationToken ct = default) =>
        await _db.CertificateTemplates
            .Include(t => t.IssuingCa)
            .Where(t => t.IsActive)
            .OrderBy(t => t.Name)
            .ToListAsync(ct);

    public async Task SaveAsync(CertificateTemplate template, CancellationToken ct = default)
    {
        _db.CertificateTemplates.Add(template);
        await _db.SaveChangesAsync(ct);
    }

    public async Task UpdateAsync(CertificateTemplate template, CancellationToken ct = default)
    {
        // The timestamp is set before Update so that the same save writes it.
        template.UpdatedAt = DateTime.UtcNow;
        _db.CertificateTemplates.Update(template);
        await _db.SaveChangesAsync(ct);
    }

    public async Task DeleteAsync(Guid id, CancellationToken ct = default)
    {
        // FindAsync checks entities the context already tracks before it queries. An unknown id
        // returns quietly, so a second delete does nothing.
        var template = await _db.CertificateTemplates.FindAsync([id], ct);
        if (template is null)
            return;
        // This throws before Remove, so a built-in template is never removed and nothing is saved.
        if (template.IsBuiltIn)
            throw new InvalidOperationException($"Built-in template '{template.Name}' cannot be deleted.");
        _db.CertificateTemplates.Remove(template);
        await _db.SaveChangesAsync(ct);
    }
}
