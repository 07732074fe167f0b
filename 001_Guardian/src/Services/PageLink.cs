/*
 * Pairs a page key with an optional navigation parameter. A bare PageKey converts to a link
 * implicitly.
 */
using Guardian.Services.Interfaces;

namespace Guardian.Services;

public sealed record PageLink(PageKey Page, object? Parameter = null)
{
    public static implicit operator PageLink(PageKey page) => new(page, null);
}
