namespace Hearthfolk.Jobs;

// One settler work role, driven by SettlerController through Enter, Tick and Exit.
internal interface ISettlerJob
{
    SettlerRole Role { get; }

    void Enter(SettlerController s);

    void Tick(SettlerController s);

    void Exit(SettlerController s);
}
