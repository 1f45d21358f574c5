using System.Collections.Generic;
using System.Linq;

namespace XHwp.Core;

/// <summary>Pure Core mathematics for page placement, zoom fit and margin marks.</summary>
public static class CanvasMetrics
{
	public readonly record struct Rect(double X,double Y,double W,double H){public double Right=>X+W;public double Bottom=>Y+H;}
	public enum PageModeKind { Auto,Single,Two,Facing,Multi }
	public readonly record struct PageMode(PageModeKind Kind,int Cols=1,int Rows=1){public static PageMode Multi(int cols,int rows)=>new(PageModeKind.Multi,cols,rows);public int PerRow=>Kind switch{PageModeKind.Single=>1,PageModeKind.Two or PageModeKind.Facing=>2,PageModeKind.Multi=>System.Math.Clamp(Cols,1,8),_=>1};public static readonly PageMode Single=new(PageModeKind.Single),Two=new(PageModeKind.Two),Facing=new(PageModeKind.Facing);}
	public sealed record Placement(Rect[] Pages,double Width,double Height);
	public static readonly int[] ZoomPresets=[100,125,150,200,300,500];
	public static readonly double[] EdgeRingAlphas=[0.805,0.307];
	public const double ScreenPerPaper=96.0/72;
	public const double MinZoom=0.10;
	public const double MaxZoom=5.0;
	public const double HuPerPt=100.0;
	public const double PageGapPaper=11.85,SideGapPaper=12.0;
	public const double WinMarginPaper=9.0;
	public const double MarkLengthMm=5.0;
	public static double MarkLengthPaper=>MarkLengthMm*72/25.4;
	public const uint MarkColor=0xCCCCCC;
	public const uint SelectionRgb=0x56BDE9;
	public const double SelectionAlpha=0.30;
	public const double CaretAlpha=0.749;
	public const double CaretWidthScreen=2.0;
	public const double PageGapNoOutline=4.0;
	public static double Scale(double zoom)=>zoom*ScreenPerPaper;
	/// <summary>Continuous-scroll margin in screen pixels.</summary>
	public static double MarginScreen(double zoom)=>2.925+12.375*zoom;
	/// <summary>Continuous-scroll margin converted into paper pixels.</summary>
	public static double MarginPaper(double zoom)=>MarginScreen(zoom)/Scale(System.Math.Max(zoom,0.01));
	public static Placement Place(IReadOnlyList<(double w,double h)> pages,PageMode mode,double zoom,bool outline=true,IReadOnlyList<bool>? rtl=null,double? marginPaper=null){return PlaceUnbounded(pages,mode.PerRow,mode.Kind==PageModeKind.Facing,zoom,outline?PageGapPaper:PageGapNoOutline,SideGapPaper,rtl,marginPaper);}
	/// <summary>Device pixels per paper point: round(dpi × zoom) divided by 72.</summary>
	public static double WinDevicePerPaper(double zoom,double dpi)=>System.Math.Round(dpi*zoom)/72d;
	// perRow means available slot count. RTL only mirrors logical pages inside a non-empty row.
	public static Placement PlaceUnbounded(IReadOnlyList<(double w,double h)> pages,int perRow,bool facing,double zoom,double gap,double sideGap,IReadOnlyList<bool>? rtl=null,double? marginPaper=null){
		double margin=marginPaper??MarginPaper(zoom);
		int per=System.Math.Max(1,perRow);
		int shift=facing&&per==2&&pages.Count>0?1:0;
		double slotW=per==1?0d:pages.Select(p=>p.w).DefaultIfEmpty().Max();
		List<List<(int idx,int slot)>> rows=new();
		for(int i=0;i<pages.Count;i++){int pos=i+shift;if(pos%per==0||rows.Count==0)rows.Add(new List<(int,int)>());rows[^1].Add((i,pos%per));}
		int slots=per>8?System.Math.Min(per,System.Math.Max(1,pages.Count+shift)):per;
		var rowW=rows.Select(r=>per==1?(r.Count>0?pages[r[0].idx].w:0):slotW*slots+sideGap*(slots-1)).ToArray();
		double tw=rowW.DefaultIfEmpty().Max();
		var rects=new Rect[pages.Count];double y=margin;
		for(int ri=0;ri<rows.Count;ri++){var row=rows[ri];double rh=row.Max(e=>pages[e.idx].h);
			double x0=margin+(tw-rowW[ri])/2;
			bool mirror=row.Count>0&&rtl!=null&&row[0].idx<rtl.Count&&rtl[row[0].idx];
			foreach(var(idx,slot)in row){var(w,h)=pages[idx];int mapped=mirror?slots-1-slot:slot;double x=per==1?x0:(x0+mapped*(slotW+sideGap)+(slotW-w)/2);rects[idx]=new Rect(x,y,w,h);}
			y+=rh+gap;}
		return new Placement(rects,tw+margin*2,System.Math.Max(y-gap+margin,HuPerPt));
	}
	/// <summary>Center axes whenever the visible viewport is larger than the document.</summary>
	public static (double x,double y)CenteredOrigin(double docW,double docH,double viewW,double viewH,double x,double y){
		if(viewW>docW)x=(docW-viewW)/2;
		if(viewH>docH)y=(docH-viewH)/2;
		return(x,y);
	}
	/// <summary>Iterates the zoom against the zoom-dependent margin; columns and rows are clamped to 1..8.</summary>
	public static double FitZoom(double pageW,double pageH,int cols,int rows,double viewW,double viewH){
		double c=System.Math.Clamp(cols,1,8),r=System.Math.Clamp(rows,1,8),z=1;
		for(int i=0;i<3;i++){double m=MarginPaper(z),w=pageW*c+SideGapPaper*(c-1)+m*2,h=pageH*r+PageGapPaper*(r-1)+m*2;z=System.Math.Min(viewW/w,viewH/h)/ScreenPerPaper;}
		return WholePercent(z);
	}
	/// <summary>Floors to whole percentages, clamped between the minimum zoom and 500%.</summary>
	public static double WholePercent(double z)=>System.Math.Clamp(System.Math.Floor(z*100+1e-9)/100,MinZoom,MaxZoom);
	/// <summary>Whole-window fit = max zoom satisfying both dimensions, not the smaller of two cross-dimension fits.</summary>
	public static double PageFitZoom(double pageW,double pageH,int perRow,double viewW,double viewH)=>FitZoom(pageW,pageH,perRow,1,viewW,viewH);
	public static double WidthFitZoom(double docWidthPaper,double viewW)=>WholePercent(viewW/System.Math.Max(docWidthPaper,1)/ScreenPerPaper);
	/// <summary>Device rectangle from page paper bounds to actually rasterized page pixels.</summary>
	public static (int x,int y,int w,int h)PageDeviceRect(double x0,double y0,double x1,double y1)=>(Up(x0),Up(y0),Up(x1)-Up(x0),Up(y1)-Up(y0));
	/// <summary>Four L-shaped corner mark segments. Returned as inclusive device cells (x,y,w,h).</summary>
	public static List<(int x,int y,int w,int h)> CornerMarkCells(double bx0,double by0,double bx1,double by1,double lengthDevice){
		var outs=new List<(int,int,int,int)>();
		foreach((double cx,double sx)in new[]{(bx0,-1.0),(bx1,1.0)})
		foreach((double cy,double sy)in new[]{(by0,-1.0),(by1,1.0)}){
			int x0=Up(cx),y0=Up(cy),x1=Up(cx+sx*lengthDevice),y1=Up(cy+sy*lengthDevice);
			outs.Add((System.Math.Min(x0,x1),y0,System.Math.Abs(x1-x0)+1,1));
			outs.Add((x0,System.Math.Min(y0,y1),1,System.Math.Abs(y1-y0)+1));
		}
		return outs;
	}
	public static int Up(double v)=>(int)System.Math.Ceiling(v-0.001);
}
