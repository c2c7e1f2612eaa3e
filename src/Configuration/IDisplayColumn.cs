/*
 * Exposes a column as two read-only strings: InternalCode and Description.
 */
using System;

namespace CyleNia.ZenbeLio.Configuration
{
    public interface IDisplayColumn
    {
        String InternalCode { get; }
        String Description { get; }
    }
}
