namespace Guardian.Tests.EfCore;

[CollectionDefinition(Name)]
public sealed class DatabaseCollection : ICollectionFixture<PostgresDatabase>
{
    public const string Name = "postgres";
}
