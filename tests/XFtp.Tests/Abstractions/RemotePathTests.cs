using XFtp.Abstractions;

namespace XFtp.Tests.Abstractions;

public class RemotePathTests
{
    [Theory]
    [InlineData("/a/b", "/a/b")]
    [InlineData("a//b/", "/a/b")]
    [InlineData("/a/./b/../c", "/a/c")]
    [InlineData("/..x/a.b", "/..x/a.b")]
    [InlineData("/a/..", "/")]
    public void Parse_normalizes(string text, string expected) =>
        Assert.Equal(expected, RemotePath.Parse(text).Value);

    [Theory]
    [InlineData("")]
    [InlineData("/a\\b")]
    [InlineData("/a\0")]
    [InlineData("/a/../..")]
    public void TryParse_refuses_with_a_reason(string text)
    {
        Assert.False(RemotePath.TryParse(text, out var path, out var error));
        Assert.False(string.IsNullOrEmpty(error));
        Assert.Equal(RemotePath.Root, path);
    }

    [Fact]
    public void Combine_refuses_separators_and_relative_names_and_joins_at_root()
    {
        Assert.True(RemotePath.Root.TryCombine("x", out var child, out _));
        Assert.Equal("/x", child.Value);
        Assert.True(child.TryCombine("y", out var grandchild, out _));
        Assert.Equal("/x/y", grandchild.Value);
        foreach (var bad in new[] { "", "a/b", "a\\b", ".", ".." })
            Assert.False(child.TryCombine(bad, out _, out _));
    }

    [Fact]
    public void Name_parent_and_segments()
    {
        var path = RemotePath.Parse("/a/b/c");
        Assert.Equal("c", path.Name);
        Assert.Equal("/a/b", path.Parent.Value);
        Assert.Equal(RemotePath.Root, RemotePath.Parse("/a").Parent);
        Assert.Equal(string.Empty, RemotePath.Root.Name);
        Assert.Equal(RemotePath.Root, RemotePath.Root.Parent);
        var names = new List<string>();
        foreach (var segment in path.Segments) names.Add(segment.ToString());
        Assert.Equal(new[] { "a", "b", "c" }, names);
        foreach (var _ in RemotePath.Root.Segments) Assert.Fail("루트에는 구성 요소가 없다");
    }

    [Fact]
    public void IsUnder_needs_a_boundary_and_excludes_itself()
    {
        var a = RemotePath.Parse("/a");
        Assert.True(RemotePath.Parse("/a/b").IsUnder(a));
        Assert.False(RemotePath.Parse("/ab").IsUnder(a));
        Assert.False(a.IsUnder(a));
        Assert.True(a.IsUnder(RemotePath.Root));
    }

    [Fact]
    public void Equality_ignores_raw_bytes_and_default_is_root()
    {
        Assert.True(RemotePath.TryParse("/a", new byte[] { 0x61 }, out var lossy, out _));
        Assert.True(lossy.IsLossyDecoded);
        Assert.Equal(RemotePath.Parse("/a"), lossy);
        Assert.Equal(RemotePath.Parse("/a").GetHashCode(), lossy.GetHashCode());
        Assert.Equal(RemotePath.Root, default(RemotePath));
        Assert.NotEqual(RemotePath.Parse("/A"), RemotePath.Parse("/a"));
    }
}
