/*
 * Refits a song's beat grid to user-marked reference times and stores the result as a manual
 * calibration. Fit derives the beat period from the reset source grid. With one reference it
 * shifts the grid onto it. With several it searches phase and spacing candidates, refines the best
 * by least squares over inliers, and rebuilds beats and master beats from the fitted line.
 */
namespace TelleZo.Core;

public static class MultipointGridCalibration
{
    private const double MaxSpacingChange = 0.01;

    /// <summary>
    /// Averages the two middle values for even counts, so {1, 2, 9, 10} gives 5.5.
    /// </summary>
    private static double Median(IEnumerable<double> values)
    {
        var array = values.Order().ToArray(); int middle = array.Length / 2;
        return array.Length % 2 == 1 ? array[middle] : (array[middle - 1]+array[middle])/2;
    }
    public static BeatGrid Fit(BeatGrid grid, double analyzerBpm, IReadOnlyList<double> references)
    {
        var original = SourceGridCalibration.Reset(grid);
        if (!double.IsFinite(analyzerBpm) || analyzerBpm <= 0 || original.Beats.Count < 2 || references.Count == 0 || references.Any(t => !double.IsFinite(t) || t < 0))
            throw new ArgumentException("Marque ao menos uma referência válida.");
        var times = references.Order().ToArray();
        // Takes seconds per beat index between neighbours, divided by the index gap, and uses the
        // median so one odd gap cannot skew it.
        double period = Median(original.Beats.Zip(original.Beats.Skip(1),(a,b)=>(b.SourceTime-a.SourceTime).TotalSeconds/(b.Index-a.Index)));
        if (period <= 0) throw new ArgumentException("A régua original não é crescente.");
        if (times[0] < original.Beats[0].SourceTime.TotalSeconds - period/2 || times[^1] > original.Beats[^1].SourceTime.TotalSeconds + period/2)
            throw new ArgumentException("Marque referências dentro da régua da música.");
        if (times.Length == 1)
        {
            // One reference fixes only the phase: the nearest beat moves onto it and everything
            // shifts by that offset, keeping the source period.
            var first = original.Beats.MinBy(b => Math.Abs(b.SourceTime.TotalSeconds - times[0]));
            var shift = TimeSpan.FromSeconds(times[0]) - first.SourceTime;
            return original with { Beats=original.Beats.Select(b=>b with{SourceTime=b.SourceTime+shift}).ToArray(), MasterBeats=original.MasterBeats.Select(m=>m with{SourceTime=m.SourceTime+shift}).ToArray(), Calibration=new ManualGridCalibration(new(first.Index,times[0]),new(first.Index,times[0]),grid.Calibration?.AutomaticBpm??analyzerBpm,original){Points=new[]{new ManualCalibrationPoint(times[0],first.Index,0,false)},GridBpm=60/period,PhaseSeconds=original.Beats[0].SourceTime.TotalSeconds+shift.TotalSeconds-original.Beats[0].Index*period}};
        }
        if (times.Zip(times.Skip(1)).Any(p => p.Second-p.First < period*0.5)) throw new ArgumentException("As referências devem representar beats distintos.");
        double originalPhase = original.Beats[0].SourceTime.TotalSeconds-original.Beats[0].Index*period;
        // The inlier tolerance is 60 ms, or 15% of the period if that is smaller: 0.045 s for a
        // 0.3 s period.
        double threshold = Math.Min(0.06, period*.15), bestError = double.PositiveInfinity, bestPhase=originalPhase, bestPeriod=period;
        static int Nearest(double time,double phase,double spacing)=>(int)Math.Round((time-phase)/spacing);
        // The median squared residual plus a small clipped mean resists outliers. The tiny spacing
        // penalty only breaks ties toward the source period.
        void Evaluate(double phase,double spacing)
        {
            if (Math.Abs(spacing/period-1) > MaxSpacingChange) return;
            var residuals=times.Select(time=>Math.Pow(time-phase-Nearest(time,phase,spacing)*spacing,2)).ToArray();
            double score=Median(residuals)+.1*residuals.Average(r=>Math.Min(r,threshold*threshold));
            score+=1e-8*Math.Pow((spacing/period-1)/MaxSpacingChange,2);
            if (score<bestError) {bestError=score;bestPhase=phase;bestPeriod=spacing;}
        }
        // Candidates anchor each reference at the source spacing. They also split each reference
        // pair into every beat count whose spacing stays within about one percent.
        for(int i=0;i<times.Length;i++)
        {
            int n=Nearest(times[i],originalPhase,period);
            Evaluate(times[i]-n*period,period);
            for(int j=i+1;j<times.Length;j++)
            {
                double interval=times[j]-times[i];
                // With period 0.5 s and interval 4.02 s, min is ceil(7.96)=8 and max is
                // floor(8.12)=8, giving spacing 0.5025.
                int min=Math.Max(1,(int)Math.Ceiling(interval/(period*1.01)));
                int max=(int)Math.Floor(interval/(period*.99));
                for(int beatCount=min;beatCount<=max;beatCount++) {double spacing=interval/beatCount;Evaluate(times[i]-n*spacing,spacing);}
            }
        }
        // Refits time against beat index over the inliers. It stops after 12 rounds, once phase
        // and spacing settle, or when spacing leaves the allowed range, in which case the previous
        // fit is kept.
        for(int iteration=0;iteration<12;iteration++)
        {
            var inliers=times.Select(t=>(t,Index:Nearest(t,bestPhase,bestPeriod))).Where(p=>Math.Abs(p.t-bestPhase-p.Index*bestPeriod)<=threshold).ToArray();
            if(inliers.Length==0) throw new ArgumentException("Referências insuficientes para calibrar.");
            double meanIndex=inliers.Average(p=>p.Index), meanTime=inliers.Average(p=>p.t);
            double denominator=inliers.Sum(p=>Math.Pow(p.Index-meanIndex,2));
            double spacing=denominator==0?period:inliers.Sum(p=>(p.Index-meanIndex)*(p.t-meanTime))/denominator;
            if(Math.Abs(spacing/period-1)>MaxSpacingChange) break;
            double phase=meanTime-meanIndex*spacing;
            bool settled=Math.Abs(phase - bestPhase) < 1e-10 && Math.Abs(spacing - bestPeriod) < 1e-12;
            bestPhase=phase;
            bestPeriod=spacing;
            if(settled) break;
        }
        // Shifts phase by whole beats toward the original phase so indices keep their source
        // numbering: phase 10.0 s versus 0.02 s at 0.5 s gives offset 20 and phase 0.0 s.
        int indexOffset=(int)Math.Round((bestPhase-originalPhase)/bestPeriod);
        bestPhase-=indexOffset*bestPeriod;
        var points=times.Select(t=>{int index=Nearest(t,bestPhase,bestPeriod);double residual=t-bestPhase-index*bestPeriod;return new ManualCalibrationPoint(t,index,residual,Math.Abs(residual)>threshold);}).ToArray();
        // More than half of the references must be inliers: five references need three, and two
        // need both.
        if (points.Count(p=>!p.IsOutlier)<=points.Length/2) throw new ArgumentException("Não há consenso suficiente. Revise as referências.");
        if (points.Any(p=>!original.Beats.Any(b=>b.Index==p.BeatIndex))) throw new ArgumentException("Marque referências dentro da régua da música.");
        var beats=original.Beats.Select(b=>new Beat(b.Index,TimeSpan.FromSeconds(bestPhase+b.Index*bestPeriod))).ToArray();
        var byIndex=beats.ToDictionary(b=>b.Index);
        return original with{Beats=beats,MasterBeats=original.MasterBeats.Select(m=>m with{SourceTime=byIndex[m.BeatIndex].SourceTime}).ToArray(),Calibration=new ManualGridCalibration(new(points[0].BeatIndex,points[0].SourceSeconds),new(points[^1].BeatIndex,points[^1].SourceSeconds),grid.Calibration?.AutomaticBpm??analyzerBpm,original){Points=points,GridBpm=60/bestPeriod,PhaseSeconds=bestPhase}};
    }
}
