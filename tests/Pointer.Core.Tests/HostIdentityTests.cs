namespace Pointer.Core.Tests;

/// <summary>Job 8: stable host id.</summary>
public class HostIdentityTests
{
    [Fact]
    public void MadeOnceAsAnUpperCaseGuidAndTheSameLater()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "data", "host-id");

        var id = HostIdentity.LoadOrCreate(path);

        Assert.True(Guid.TryParse(id, out _));
        Assert.Equal(id.ToUpperInvariant(), id);
        Assert.Equal(id, HostIdentity.LoadOrCreate(path));
    }
}
