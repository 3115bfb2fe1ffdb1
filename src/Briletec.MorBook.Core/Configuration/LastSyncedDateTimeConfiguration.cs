/*
 * Maps the DateTime property of LastSyncedDateTime by convention only. CommonContext applies it
 * even though the context exposes no DbSet for this type.
 */
using System;
using Briletec.MorBook.Domain.Entities;

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Briletec.MorBook.Core.Configuration
{
    public class LastSyncedDateTimeConfiguration : IEntityTypeConfiguration<LastSyncedDateTime>
    {
        public void Configure(EntityTypeBuilder<LastSyncedDateTime> builder)
        {
            builder
                .Property(p => p.DateTime);
        }
    }
}
