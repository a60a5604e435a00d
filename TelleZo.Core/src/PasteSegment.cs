/*
 * Describes pasted spans of a source song, measured in quarter notes on that song's own beat grid,
 * and places them on the project timeline with optional trims. Slicing and trimming re-resolve
 * times through MusicalSnapService, and Used folds a trim into the reference itself.
 */
namespace TelleZo.Core;

public sealed record PasteSourceReference(SongInstance Source, MusicalTuple Start, MusicalTuple End)
{
    public SongMusicalMapping SourceMapping()=>new(Source.BeatGrid,Source.OriginalBpm,new MusicalTempoClock(Array.Empty<TempoMapPoint>()));
    public double DurationQn()=>SourceMapping().SourceBeat(End.SourceTimeSeconds)-SourceMapping().SourceBeat(Start.SourceTimeSeconds);
    public PasteSourceReference Slice(double firstQn,double endQn)
    {
        // The range is in quarter notes counted from Start, and endQn may exceed the duration by
        // at most 1e-8.
        if(!double.IsFinite(firstQn)||!double.IsFinite(endQn)||firstQn<0||endQn<=firstQn||endQn>DurationQn()+1e-8)throw new ArgumentOutOfRangeException(nameof(endQn));
        var map=SourceMapping(); double origin=map.SourceBeat(Start.SourceTimeSeconds);
        MusicalTuple At(double qn)=>MusicalSnapService.Resolve(Source.BeatGrid,map.SourceSeconds(origin+qn));
        // Boundaries that match the existing ends keep the original tuples instead of being
        // re-resolved.
        return this with{Start=firstQn==0?Start:At(firstQn),End=Math.Abs(endQn-DurationQn())<1e-8?End:At(endQn)};
    }
}

public sealed record PasteSegment(Guid Id,PasteSourceReference Reference,double StartProjectQn,bool Inserted=false)
{
    public MusicalTuple? TrimStart{get;init;}
    public MusicalTuple? TrimEnd{get;init;}
    public bool TrimHidden{get;init;}
    public PasteSegment? Used()
    {
        if(TrimHidden)return null;
        if(TrimStart is null&&TrimEnd is null)return this;
        var map=Reference.SourceMapping();
        var start=TrimStart??Reference.Start;
        // Moving the start shifts StartProjectQn by the trimmed beats: a segment at 8 with a trim
        // 2 beats in moves to 10.
        return this with{StartProjectQn=StartProjectQn+map.SourceBeat(start.SourceTimeSeconds)-map.SourceBeat(Reference.Start.SourceTimeSeconds),Reference=Reference with{Start=start,End=TrimEnd??Reference.End},TrimStart=null,TrimEnd=null,TrimHidden=false};
    }
    public PasteSegment Slice(double first,double end)
    {
        var sliced=Reference.Slice(first,end);
        // Intersects the existing trim window with the slice. An empty intersection hides the
        // segment, and trims are kept only where they cut inside the slice.
        double start=Math.Max((TrimStart??Reference.Start).SourceTimeSeconds,sliced.Start.SourceTimeSeconds);
        double finish=Math.Min((TrimEnd??Reference.End).SourceTimeSeconds,sliced.End.SourceTimeSeconds);
        return this with{Reference=sliced,TrimHidden=TrimHidden||finish<=start,TrimStart=start>sliced.Start.SourceTimeSeconds&&start<finish?MusicalSnapService.Resolve(sliced.Source.BeatGrid,start):null,TrimEnd=finish<sliced.End.SourceTimeSeconds&&start<finish?MusicalSnapService.Resolve(sliced.Source.BeatGrid,finish):null};
    }
    public double EndProjectQn()=>StartProjectQn+Reference.DurationQn();
    public SongMusicalMapping Mapping(MusicalTempoClock clock)=>new(Reference.Source.BeatGrid,Reference.Source.OriginalBpm,clock,clock.TimeAtBeat(StartProjectQn),Reference.Start.SourceTimeSeconds);
}
