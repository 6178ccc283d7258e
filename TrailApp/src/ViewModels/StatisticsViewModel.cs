using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.Input;
using Trail.Data;
using Trail.Engine.Business;
using Trail.Engine.Tickets;
using TrailApp.Localization;

namespace TrailApp.ViewModels;

/// <summary>Las gráficas del módulo Estadísticas. Su código detrás se limita a dibujarlas, sin lógica.</summary>
public partial class StatisticsViewModel : ViewModelBase
{
   public ObservableCollection<FigureView> Figures { get; } = new();
   StoredTickets _tickets = StoredTickets.Empty;
   StoredDefects _defects = StoredDefects.Empty;

   public StatisticsViewModel()
   {
      PerYear = new(Loc.T("statistics.perYear"), false, Rebuild);
      WithImpact = new(Loc.T("statistics.withImpact"), false, Rebuild) { OffersImpact = true };
      ByDetected = new(Loc.T("statistics.byDetected"), true, Rebuild);
      ByTarget = new(Loc.T("statistics.byTarget"), true, Rebuild);

      Charts = [PerYear, WithImpact, ByDetected, ByTarget];
   }

   public ChartViewModel PerYear { get; }
   public ChartViewModel WithImpact { get; }
   public ChartViewModel ByDetected { get; }
   public ChartViewModel ByTarget { get; }

   public IReadOnlyList<ChartViewModel> Charts { get; }
   public event Action<IReadOnlyList<Guid>, string>? TicketsAsked;
   public event Action<IReadOnlyList<Guid>, string>? DefectsAsked;

   public void Show(StoredTickets tickets, StoredDefects defects)
   {
      _tickets = tickets;
      _defects = defects;

      var all = tickets.Tickets.Select(t => t.Ticket).ToList();
      var lists = tickets.Lists;

      Figures.Clear();
      Figures.Add(new(all.Count(tickets.IsOpen).ToString(Loc.Culture), Loc.T("statistics.openTickets")));
      Figures.Add(new(defects.Defects.Count(d => defects.IsOpen(d.Defect)).ToString(Loc.Culture),
         Loc.T("statistics.openDefects")));

      var risks = defects.Lists["business.risks"];
      var highest = risks.Entries.FirstOrDefault(); // los riesgos vienen de mayor a menor gravedad
      if (highest is not null)
      {
         Figures.Add(new(defects.Defects.Count(d =>
               defects.IsOpen(d.Defect) && risks.Find(d.Defect.BusinessRisk) == highest).ToString(Loc.Culture),
            Loc.T("statistics.openRisk", DefectsViewModel.Label(risks, highest.Value))));
      }

      // Lo seleccionable suma a las listas lo que sale de los datos: si no el desplegable no volvería a lo elegido.
      var types = lists.TicketTypes.Values.Concat(all.Select(t => t.Type).OfType<string>()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
      // After the listed impacts come the ones found in the data, most frequent first. Empty
      // values are dropped, and Distinct keeps the first spelling seen.
      var impacts = lists["business.impacts"].Values.Concat(all.SelectMany(t => Statistics.Values(t.Impact))
         .Where(v => v != "").GroupBy(v => v, StringComparer.OrdinalIgnoreCase).OrderByDescending(g => g.Count()).Select(g => g.Key)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
      // The year is the first four characters of Created, parsed with the invariant culture.
      // Shorter or non-numeric values are skipped.
      var years = all.Select(t => t.Created).OfType<string>().Where(c => c.Length >= 4 && int.TryParse(c[..4], out _)).Select(c => int.Parse(c[..4], CultureInfo.InvariantCulture)).Distinct().Order().ToList();
      var tags = defects.Defects.Select(d => d.Defect.Module?.Trim()).OfType<string>().Where(m => m.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.CurrentCultureIgnoreCase).ToList();
      var owners = all.Select(t => t.Owner).OfType<string>().Distinct(StringComparer.OrdinalIgnoreCase)
         .Order(StringComparer.CurrentCultureIgnoreCase).ToList();

      foreach (var chart in Charts)
      {
         // The flag stays up while the choices are replaced one by one. The chart is rebuilt once,
         // explicitly, after it is cleared.
         chart.Filling = true;
         var keep = chart.Type?.Value; // al cambiar la fuente, lo elegido se conserva si vale en ella
         Fill(chart.Types, Loc.T("tickets.allTypes"), types, v => TicketsViewModel.TypeLabel(v, lists),
            chart.Type is null ? types.FirstOrDefault() : keep, c => chart.Type = c);
         if (chart.OfDefects)
         {
            // The unknown-type entry is added after Fill, so Fill could not match it when
            // restoring the previous choice. Lines 82–84 restore it by hand.
            chart.Types.Add(new("\0unknown", Loc.T("statistics.unknownType")));
         }
         // keep was read before the refill, because Fill has already replaced chart.Type by now.
         if (chart.OfDefects && keep == "\0unknown")
         {
            chart.Type = chart.Types[^1];
         }
         Fill(chart.Impacts, Loc.T("statistics.allImpacts"), impacts, v => v,
            chart.Impact is null ? impacts.FirstOrDefault() : chart.Impact.Value, c => chart.Impact = c);

         chart.Years.Clear();
         chart.Years.Add(new(null, Loc.T("statistics.allYears")));
         foreach (var y in years)
         {
            chart.Years.Add(new(y, Loc.T("statistics.fromYear", y)));
         }
         // The chosen year is kept by value, because the Years items are new objects after each
         // refill.
         chart.FromYear = chart.Years.FirstOrDefault(y => y.Value == chart.FromYear?.Value) ?? chart.Years[0];

         Fill(chart.Owners, Loc.T("tickets.allOwners"), owners, v => v, chart.Owner?.Value, c => chart.Owner = c);
         Fill(chart.Modules, Loc.T("defects.allModules"), tags, v => v, chart.Module?.Value, c => chart.Module = c);
         chart.Filling = false;

         Rebuild(chart);
      }
   }

   static void Fill(ObservableCollection<FilterChoice<string>> into, string all, IEnumerable<string> values,
         Func<string, string> label, string? keep, Action<FilterChoice<string>> set)
   {
      into.Clear();
      into.Add(new(null, all));
      foreach (var v in values)
      {
         into.Add(new(v, label(v)));
      }
      set(into.FirstOrDefault(c => string.Equals(c.Value, keep, StringComparison.OrdinalIgnoreCase)) ?? into[0]);
   }

   void Rebuild(ChartViewModel chart)
   {
      chart.Columns.Clear();
      chart.Legend.Clear();

      if (chart.OfTickets)
      {
         // Only charts that offer an impact filter pass one, so a leftover Impact choice on the
         // other charts is ignored.
         var filter = new TicketFilter(chart.Type?.Value, chart.OffersImpact ? chart.Impact?.Value : null,
            chart.FromYear?.Value, chart.Owner?.Value);
         var data = Statistics.TicketsPerYear(_tickets.Tickets, t => t.Ticket, filter);
         Draw(chart, data, t => t.Uid, VersionColors(data.Series), year => year);
         return;
      }

      var risks = _defects.Lists["business.risks"];
      var byVersion = Statistics.DefectsByVersion(_defects.Defects, d => d.Defect, _tickets.Tickets, t => t.Ticket,
         chart == ByTarget, risks, new DefectFilter(chart.Type?.Value, chart.Module?.Value));
      Draw(chart, byVersion, d => d.Uid, byVersion.Series.ToDictionary(s => s, s => risks.Find(s)?.Color ?? ""),
         Statistics.Label);
   }

   /// <summary>El color de cada versión del encabezado, que se repite por orden como los de las listas.
   /// Sin versión se queda sin color.</summary>
   static Dictionary<string, string> VersionColors(IReadOnlyList<string> series)
   {
      var colors = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
      var i = 0;
      foreach (var s in series)
      {
         // i only advances for versioned series, so the empty series neither takes a palette color
         // nor shifts the colors of the rest.
         colors[s] = s == "" ? "" : BusinessLists.Colors[i++ % BusinessLists.Colors.Count];
      }
      return colors;
   }

   void Draw<T>(ChartViewModel chart, ChartData<T> data, Func<T, Guid> uid,
      IReadOnlyDictionary<string, string> colors, Func<string, string> label)
   {
      string Label(string key) => key == "" ? Loc.T("statistics.none") : label(key);
      // Math.Max(1, …) keeps the scale non-zero when every column is empty.
      var highest = Math.Max(1, data.Highest);

      foreach (var column in data.Columns)
      {
         // Segments are reversed so the last series ends up at the top of the stack. Heights and
         // colors follow this reversed order.
         var ordered = column.Segments.AsEnumerable().Reverse().ToList(); // arriba del apilado lo más reciente
         var heights = Heights(ordered.Select(s => s.Count).ToList(), highest);
         var segments = ordered.Select((s, i) => new SegmentView(Label(s.Series),
               colors.GetValueOrDefault(s.Series, ""), heights[i], s.Count, s.Items.Select(uid).ToList()))
            .ToList();

         // A column totalling zero shows no number rather than "0".
         chart.Columns.Add(new(Label(column.Key), column.Total == 0 ? "" : column.Total.ToString(Loc.Culture), segments));
      }

      foreach (var series in data.Series)
      {
         chart.Legend.Add(new(Label(series), colors.GetValueOrDefault(series, "")));
      }

      chart.IsEmpty = data.Columns.All(c => c.Total == 0);
   }

   public const double BarHeight = 180;
   public const double ThinnestSegment = 2;

   /// <summary>Traduce los recuentos a alturas sobre la misma escala, con un techo. Un tramo que tras
   /// escalar queda menor que su grosor mínimo se clava en él, y el resto de la columna guarda la
   /// proporción entre sí.</summary>
   public static IReadOnlyList<double> Heights(IReadOnlyList<int> counts, int highest)
   {
      var total = counts.Sum();
      // An empty column, or a non-positive scale, gives all-zero heights and avoids dividing by
      // zero.
      if (total == 0 || highest <= 0)
      {
         return [.. counts.Select(_ => 0d)];
      }

      // The column height is in proportion to the tallest column. With highest 100, a column
      // totalling 50 is 90 high.
      var column = BarHeight * total / highest;
      var heights = counts.Select(c => column * c / total).ToArray();
      // Each segment needs at least ThinnestSegment of room, so once that times the segment count
      // reaches the column height, pinning could not fit and the column could overflow. The plain
      // proportional heights are returned instead.
      if (ThinnestSegment * counts.Count >= column)
      {
         return heights; // con tantos tramos los grosores mínimos no caben y el total puede pasarse: mejor sin tocar
      }

      // Cada clavado en su grosor le quita a los demás su sitio: se clavan los que quedaron por debajo y
      // se vuelve a repartir hasta que no quede ninguno.
      var thin = new bool[counts.Count];
      // The loop ends because each pass either pins a new segment or returns, so it runs at most
      // one pass per segment. The guard above means not every segment can be pinned, so libre
      // stays above zero.
      while (true)
      {
         var clavado = false;
         for (var i = 0; i < heights.Length; i++)
         {
            if (!thin[i] && heights[i] < ThinnestSegment)
            {
               thin[i] = clavado = true;
            }
         }
         if (!clavado)
         {
            return heights;
         }

         var sitio = column - ThinnestSegment * thin.Count(t => t);
         var libre = counts.Where((_, i) => !thin[i]).Sum();
         for (var i = 0; i < heights.Length; i++)
         {
            // Example: counts [1, 99] with highest 100 give a column of 180 and heights 1.8 and
            // 178.2. The first is pinned at 2, sitio is 178 and libre is 99, so the second becomes
            // 178 and the column still totals 180.
            heights[i] = thin[i] ? ThinnestSegment : sitio * counts[i] / libre;
         }
      }
   }

   void Open((ChartViewModel Chart, ColumnView Column, SegmentView Segment) t)
   {
      // This text describes the origin of the listed items to the receiver of the event: chart
      // title, column, then series.
      var filter = $"{t.Chart.Title}, {t.Column.Label}, {t.Segment.Series}";
      if (t.Chart.OfDefects)
      {
         DefectsAsked?.Invoke(t.Segment.Uids, filter);
      }
      else
      {
         TicketsAsked?.Invoke(t.Segment.Uids, filter);
      }
   }

   /// <summary>El número o la leyenda elegidos llegan sueltos, sin su columna delante: se le busca.</summary>
   public void OpenSegment(SegmentView segment)
   {
      foreach (var chart in Charts)
      {
         foreach (var column in chart.Columns)
         {
            // The first chart and column holding the segment win. If nothing holds it, the tap
            // does nothing.
            if (column.Segments.Contains(segment))
            {
               Open((chart, column, segment));
               return;
            }
         }
      }
   }

   [RelayCommand]
   void Tap(SegmentView? segment)
   {
      if (segment is not null)
      {
         OpenSegment(segment);
      }
   }
}
