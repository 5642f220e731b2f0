/*
 * Runs CoachEngine on the session file named first and prints the driver, car, track, lap
 * signature and both advice lists. Given a settings folder as well, it builds a tune plan from
 * that session and prints the plan's docket rows. With --write and at least one delta, it then
 * executes the plan and reports how many changes were written.
 */
using Ixralin.Core.Coach;
using Ixralin.Core.Tune;

// Coaches one session and plans its setup changes:
//   dotnet run --project examples/Ixralin.Example -- <session.duckdb> [<LMU settings folder>] [--write]
var paths = args.Where(a => a != "--write").ToArray();
// --write is removed before counting, so it may stand anywhere among the arguments; what remains
// must be one or two paths, otherwise the program exits with code 2.
if (paths.Length is < 1 or > 2)
{
    Console.Error.WriteLine("usage: Ixralin.Example <session.duckdb> [<settings folder>] [--write]");
    return 2;
}

var result = new CoachEngine().Analyze(paths[0]);
var sig = result.Signature;
Console.WriteLine($"{result.DriverName} · {CarModels.Display(result.CarName)} · {result.TrackName} · {result.SessionType}");
Console.WriteLine($"best {sig.BestLapS:0.000}s  clean mean {sig.CleanMeanS:0.000}s  SD {sig.ConsistencySdS:0.000}s  " +
                  $"{sig.RepLaps} representative lap(s), {sig.InvalidatedLaps} invalidated");
foreach (var (title, list) in new[] { ("tune advice", result.TuneAdvice), ("driver advice", result.DriverAdvice) })
{
    Console.WriteLine();
    Console.WriteLine(title + ":");
    foreach (var a in list)
        Console.WriteLine($"  [{a.Area}] {a.Observation}\n      -> {a.Recommendation}");
}

if (paths.Length < 2) return 0;

var plan = TunePlanBuilder.ForSession(paths[0], paths[1]);
Console.WriteLine();
Console.WriteLine($"tune plan: {plan.Status}, baseline {plan.BaselineSvmPath ?? "(none)"}");
// Only a Ready plan reaches the docket and the write step; any other status still ends with exit
// code 0.
if (plan.Status != ApplyStatus.Ready) return 0;
foreach (var row in TuneDocket.Build(plan))
    Console.WriteLine($"  {row.FriendlyName,-22} {row.FromValue} ({row.FromLabel}) -> {row.ToValue}\n      {row.Why}");

if (args.Contains("--write") && plan.Deltas.Count > 0)
{
    var applied = TuneApplyPlanner.Execute(plan);
    Console.WriteLine($"wrote {plan.OutputSvmPath} ({applied.Count} change(s))");
}
return 0;
