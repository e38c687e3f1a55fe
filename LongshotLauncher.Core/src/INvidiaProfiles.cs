namespace LongshotLauncher.Core;

public interface INvidiaProfiles
{
    bool Covers(string program);

    string ProfileNaming(string program);

    void Add(string profile, string program, string like);
}
