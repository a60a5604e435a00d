/*
 * Keeps the editable state of one beat-grid calibration: reference times in seconds with matching
 * Guid ids, the current grid, a fallback baseline grid, and the apply, error and visibility flags.
 * Add, Move and Remove edit the references and then call Refine. Refine recalibrates from the
 * initial grid once at least two references exist, and otherwise falls back to the baseline.
 * Snapshot copies everything into a record and Restore writes it back. Shift restores a snapshot
 * first, so each shift is measured from that snapshot rather than stacking on earlier shifts.
 */
using TelleZo.Core;
using TelleZo.Localization;
namespace TelleZo.App;
public sealed record GridCalibrationSnapshot(IReadOnlyList<double> References,IReadOnlyList<Guid> ReferenceIds,BeatGrid Grid,BeatGrid Baseline,bool CanApply,string? Error,bool GridVisible);
public sealed class GridCalibrationDraft
{
    /// <summary>
    /// Kept in parallel with referenceIds: index i of one belongs to index i of the other, so every
    /// add, remove or clear touches both.
    /// </summary>
    private readonly List<double> references = [];
    private readonly List<Guid> referenceIds = [];
    /// <summary>
    /// Grid shown while fewer than two references exist, since Refine needs two to calibrate.
    /// </summary>
    private BeatGrid manualBase;

    public IReadOnlyList<Guid> ReferenceIds => referenceIds;
    public bool ManualMode { get; private set; }
    public void BeginManual()
    {
        if (ManualMode) return;
        ManualMode = true;
        // Captures the current grid before the references are cleared, so the hidden fallback is
        // what was on screen.
        manualBase = Grid;
        references.Clear();
        referenceIds.Clear();
        CanApply = false;
        Error = null;
        GridVisible = false;
    }
    public void EndManual()
    {
        ManualMode = false;
        GridVisible = true;
    }
    private readonly BeatGrid initial;
    private readonly double analyzerBpm;
    public bool GridVisible { get; private set; } = true;
    public GridCalibrationDraft(BeatGrid initial,double bpm)
    {
        this.initial=initial;
        // A saved calibration's automatic BPM wins over the bpm argument.
        analyzerBpm=initial.Calibration?.AutomaticBpm ?? bpm;
        Grid=initial;
        if(initial.Calibration is {} saved)references.AddRange(saved.Points.Select(p=>p.SourceSeconds));
        referenceIds.AddRange(references.Select(_=>Guid.NewGuid()));
        // When saved points exist, the fallback is the reset form of the initial grid rather than
        // the calibrated one it carries.
        manualBase=references.Count==0?initial:SourceGridCalibration.Reset(initial);
    }
    public IReadOnlyList<double> References=>references;
    public BeatGrid Grid{get;private set;}
    public string Error{get;private set;}
    public bool CanApply{get;private set;}
    public double Bpm=>analyzerBpm;
    public double GridBpm=>Grid.Calibration is null?analyzerBpm:SourceGridCalibration.EffectiveBpm(Grid);
    public void Add(double seconds)
    {
        references.Add(seconds);
        referenceIds.Add(Guid.NewGuid());
        Refine();
    }
    public void Move(int index,double seconds)
    {
        // Only the time changes, so the id at this index stays with the moved reference.
        references[index]=seconds;
        Refine();
    }
    public void Shift(GridCalibrationSnapshot from,double seconds)
    {
        // Restoring first makes shifts absolute: shifting by +0.5 and then by +0.7 from the same
        // snapshot leaves a total of +0.7, not +1.2.
        Restore(from);
        Grid=SourceGridCalibration.Shift(from.Grid,analyzerBpm,seconds);
        // With no references, the shifted grid itself becomes the baseline.
        manualBase=references.Count==0?Grid:SourceGridCalibration.Shift(from.Baseline,analyzerBpm,seconds);
        for(int i=0;i<references.Count;i++)references[i]+=seconds;
        CanApply=true;
        Error=null;
    }
    public void Remove(int index)
    {
        references.RemoveAt(index);
        referenceIds.RemoveAt(index);
        Refine();
    }
    private void Refine()
    {
        CanApply=false;
        Error=null;
        // For example, removing down to one reference brings back the baseline, hides the grid and
        // disables apply.
        if(references.Count<2){Grid=manualBase;GridVisible=false;return;}
        // An ArgumentException from calibration leaves Grid at its previous value, with CanApply
        // false and the localized message in Error.
        try
        {
            Grid=SourceGridCalibration.CalibrateMasters(initial,analyzerBpm,references);
            CanApply=true;
            GridVisible=true;
        }
        catch(ArgumentException x){Error=Loc.Error(x);}
    }
    /// <summary>
    /// Matches a calibration point by exact equality with the reference time, and reports false
    /// whenever an error is pending.
    /// </summary>
    public bool IsOutlier(int index)=>Error is null&&Grid.Calibration?.Points.Any(p=>p.SourceSeconds==references[index]&&p.IsOutlier)==true;
    public void Reset()
    {
        references.Clear();
        referenceIds.Clear();
        Grid=manualBase=SourceGridCalibration.Reset(initial);
        // Apply is enabled only when the reset grid does not compare equal to the initial one.
        CanApply=Grid!=initial;
        Error=null;
        GridVisible=true;
    }
    /// <summary>
    /// The spread expressions copy both lists, so later edits do not change the snapshot.
    /// </summary>
    public GridCalibrationSnapshot Snapshot()=>new([.. references],[.. referenceIds],Grid,manualBase,CanApply,Error,GridVisible);
    public void Restore(GridCalibrationSnapshot snapshot)
    {
        references.Clear();references.AddRange(snapshot.References);
        referenceIds.Clear();referenceIds.AddRange(snapshot.ReferenceIds);
        Grid=snapshot.Grid;manualBase=snapshot.Baseline;CanApply=snapshot.CanApply;Error=snapshot.Error;GridVisible=snapshot.GridVisible;
    }
}
