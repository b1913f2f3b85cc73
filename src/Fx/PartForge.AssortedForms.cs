/*
 * Draws small pixel-art parts onto the canvas in a kit, one routine per part shape, and holds a
 * few helpers that pick and look up part forms. Each drawing routine sizes its shape from the
 * kit's count N, lays base pixels with P, Box and Disc, and calls Shade. Highlights, bands and
 * glyphs come after Shade, with the extra trailing argument. Colours for details come from the
 * kit's indexed entries through SC, often one per entry up to a cap. One picks an anchor and form
 * pair for a slot from a seeded hash and writes both into a Plan, and FormOf reads a slot's form
 * back from the canvas's plan.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GungeonRounds.Fx
{
    public static partial class PartForge
    {
        private static void FFrostBloom(Kit k)
        {
            // With n=1, tl=3 and core=4, so the stem covers x 0 to 3 and the hub sits just past
            // it.
            Cv cv=k.Cv; int n=k.N, tl=Clamp(2+n,3,6), core=tl+1;
            for(int i=0;i<core;i++) cv.P(i,0,IceL);
            cv.Disc(core+0.5f,0.5f,1.4f,IceL);
            // Entry 0 points straight ahead but the loop starts at 1, so the forward arm is drawn
            // separately below.
            var dirs=new[]{new[]{1,0},new[]{1,-1},new[]{-1,-1},new[]{1,1},new[]{-1,1},new[]{0,-1},new[]{0,1}};
            for(int j=1;j<dirs.Length;j++){ uint c=Mix(IceL,SC(k[j-1]),0.4f);
                // The two vertical arms, entries 5 and 6, are one pixel shorter than the others.
                int len=(j==5||j==6)?tl-1:tl;
                for(int t=2;t<=len;t++) cv.P(core+dirs[j][0]*t, dirs[j][1]*t, c);
                int ex=core+dirs[j][0]*(len-1), ey=dirs[j][1]*(len-1);
                // Diagonal arms get two extra pixels beside their second-to-last point, which
                // makes a forked tip.
                if(dirs[j][0]!=0 && dirs[j][1]!=0){ cv.P(ex+dirs[j][0],ey,c); cv.P(ex,ey+dirs[j][1],c); }
            }
            // The forward ray runs from core+2 to core+core+1, for example x 6 to 9 when core=4.
            for(int t=2;t<=core+1;t++) cv.P(core+t,0, Mix(IceL,SC(k.Lead),0.3f));
            cv.Shade();
            // Because core=tl+1, core+tl+2 equals the ray's last pixel, so the second highlight
            // lands on its tip.
            cv.P(core,0,White,4); cv.P(core+tl+2,0,White,4);
        }

        private static void FMaw(Kit k)
        {
            Cv cv=k.Cv; int n=k.N; bool bone=k.St.Theme==Theme.Bone;
            uint body=bone?Mix(Bone,k.Body,0.25f):Mix(k.Body,0xFFB04A5A,0.45f);
            // Depth is 6 for n=1 and stops growing at 8 for n of 3 or more.
            int dep=5+Math.Min(n,3);
            for(int l=0;l<dep;l++) {
                // The jaws open by one row every two columns from column 3 on, so h runs
                // 0,0,0,1,1,2 for depth 6.
                int h=l>=2?(l-1)/2:0; int top=-1-h, bot=1+h;
                cv.P(l,top,body); cv.P(l,top-1,body); cv.P(l,bot,body); cv.P(l,bot+1,body);
                // Only the first two columns fill the middle row, which closes the back of the
                // mouth.
                if(l<2) cv.P(l,0,body);
            }
            cv.Shade();
            int j=0;
            // Teeth sit on even columns one row inside each jaw, and j gives one kit colour per
            // tooth.
            for(int t=2;t<dep;t+=2,j++){ int h=(t-1)/2; uint c=Mix(White,SC(k[j]),0.3f);
                cv.P(t,-1-h+1,c,2); cv.P(t,1+h-1,c,2);
            }
            uint lc=SC(k.Lead); cv.P(1,0,Dark(lc,0.2f),2); cv.P(2,0,lc,2); cv.P(3,0,Light(lc,0.25f),2);
            // Both themes darken the same pixel, and only a theme other than Bone puts a light
            // pixel on it.
            if(!bone){ cv.Tint(1,-2,Black,2); cv.P(1,-2,Light(SC(k.New),0.3f),4); } else cv.Tint(1,-2,Black,2);
        }

        private static void FBloom(Kit k)
        {
            Cv cv=k.Cv; int n=k.N;
            cv.P(0,0,0xFF3A8A3A); cv.P(1,-1,0xFF4CA24A); cv.P(1,1,0xFF4CA24A); cv.P(1,0,0xFF3A8A3A);
            // n=1 gives 5 petals and n of 4 or more gives 8, each a disc at radius 2.6 around
            // (5.5, 0.5).
            float cx=5.5f, cy=0.5f; int petals=5+Math.Min(3,n-1);
            // The petals are spread evenly over 270° from -135° to +135°, with both ends included,
            // so petals-1 is the divisor.
            for(int i=0;i<petals;i++){ double a=-Math.PI*0.75+Math.PI*1.5*i/(petals-1);
                cv.Disc(cx+2.6f*(float)Math.Cos(a), cy+2.6f*(float)Math.Sin(a), 1.25f, Light(SC(k[i]),0.1f)); }
            cv.Shade();
            Glyph(cv,4,-1,k.Lead,GoldD,Yellow,2);
        }

        private static void FTinCan(Kit k)
        {
            Cv cv=k.Cv; int n=k.N;
            // The can is a box with a three-pixel tab rising diagonally from its top right.
            cv.Box(0,-3,6,7,Steel);
            cv.P(6,-4,Steel); cv.P(7,-5,Steel); cv.P(7,-6,Light(Steel,0.3f));
            cv.Shade();
            cv.Box(1,-2,4,5,Dark(SC(k.Lead),0.1f),2);
            Glyph(cv,1,-1,k.Lead,White,0,2);
            for(int h=-2;h<=2;h++) cv.Tint(5,h,Black,2);
            // Entries 1 to 3 each tint a full-height stripe, at x 0, 4 and 2 in that order, and
            // only when the kit has that many entries.
            for(int i=1;i<n && i<4;i++) for(int v=-3;v<=3;v++){ int x=i==1?0:(i==2?4:2); cv.Tint(x,v, Mix(0xFFB8B8AC, SC(k.G[i]), 0.5f), 2); }
        }

        private static void FCork(Kit k)
        {
            Cv cv=k.Cv; int n=k.N;
            for(int v=-1;v<=1;v++) cv.P(0,v,Light(k.Acc,0.2f));
            cv.Box(3,-2,3,5,Tan);
            cv.P(6,-1,Tan); cv.P(6,0,Tan); cv.P(6,1,Tan);
            cv.Shade(); for(int v=-2;v<=2;v++) cv.Tint(4,v,Dark(Tan,0.2f),2);
            // Each item Hang returns holds an x, a y and an index into the kit, and at most three
            // are used.
            foreach(var h in Hang(cv,0.5f,1.5f,3.5f,2.5f,2.2f,Math.Min(n,3),0xFFE8E0D0,0.3f))
                cv.P(h[0],h[1],SC(k[h[2]]),2);
        }

        private static void FBell(Kit k)
        {
            Cv cv=k.Cv; int n=k.N, cols=Clamp(4+n,4,8);
            int[] hw=new int[cols];
            // The half-width grows with the square of the column, so for cols=5 hw is 1,1,2,2,4
            // and the shape flares at the mouth.
            for(int x=0;x<cols;x++){ float t=(float)x/(cols-1); hw[x]=(int)Math.Round(1f+2.6f*t*t);
                for(int v=-hw[x];v<=hw[x];v++) cv.P(x,v,Brass); }
            cv.Shade();
            // The mouth column is darkened between its edges and lit on its top edge.
            for(int v=-hw[cols-1]+1;v<=hw[cols-1]-1;v++) cv.Tint(cols-1,v,Dark(Brass,0.55f),2);
            cv.Tint(cols-1,-hw[cols-1],Light(Brass,0.5f),2);
            for(int i=0;i<n && i<cols-2;i++){ int x=1+i; for(int v=-hw[x];v<=hw[x];v++) cv.Tint(x,v,Mix(Brass,SC(k.G[i]),0.55f),2); }
        }

        private static void FSuppressor(Kit k)
        {
            // Length grows by 3 per entry, from 6 at n=1 to the cap of 15 at n=4.
            Cv cv=k.Cv; int n=k.N, len=Clamp(6+3*(n-1),6,15);
            uint body=Mix(k.Shadow,GMD,0.5f);
            cv.Box(0,-2,len,5,body);
            cv.Shade();
            // Baffles are 4 columns wide after a 1-column lip, so at most (len-1)/4 fit; n=4 gives
            // 3.
            int baffles=Math.Min(n,(len-1)/4);
            // Baffles use the last entries of G, so the newest ones show when some are dropped.
            for(int b=0;b<baffles;b++){ var g=k.G[n-baffles+b]; int x=1+4*b;
                Glyph(cv,x,-1,g,Light(SC(g),0.15f),0,2);
                cv.Tint(x+3,-2,SC(g),2); cv.Tint(x+3,2,Dark(SC(g),0.3f),2); }
            for(int v=-1;v<=1;v++) cv.Tint(len-1,v,Dark(body,0.5f),2);
            cv.Tint(len-1,0,Black,2);
        }

        private static void FCoil(Kit k)
        {
            // Length grows by 3 per entry but stays within bounds that Fit derives from the gun
            // width.
            Cv cv=k.Cv; int n=k.N, seg=Clamp(4+3*(n-1),4,Fit(k.St.GunW,0.6f,6,14));
            for(int x=-1;x<seg;x++) for(int v=-2;v<=2;v++) cv.P(x,v,Copper);
            cv.Disc(seg+2f,0.5f,2.6f,Chrome);
            cv.Shade();
            // The parity test marks every other pixel in a checkerboard, and & gives the right
            // parity for x=-1 as well.
            for(int x=-1;x<seg;x++) for(int v=-1;v<=1;v++) if(((x+v)&1)==0) cv.Tint(x,v,Dark(Copper,0.35f),2);
            // Bands sit every third column from x=1 and stop once they would pass the coil's end.
            for(int i=0;i<n && 1+3*i<seg;i++) for(int v=-2;v<=2;v++) cv.Tint(1+3*i,v,SC(k.G[i]),2);
            cv.P(seg+1,-1,White,2);
            uint st=Light(SC(k.New),0.35f); int bx=seg+4;
            // The spark pixels use the lightened colour of the kit's New entry.
            cv.P(bx+1,-2,st,4); cv.P(bx+2,-3,st,4); cv.P(bx+2,-1,st,4); cv.P(bx+3,0,st,4); cv.P(bx+1,3,st,4); cv.P(bx+2,4,st,4);
            cv.P(seg+2,-3,st,4); cv.P(seg+3,-4,st,4);
        }

        private static void FScepter(Kit k)
        {
            Cv cv=k.Cv; int n=k.N, shaft=Clamp(6+3*(n-1),6,Fit(k.St.GunW,0.7f,8,16));
            for(int x=-1;x<shaft;x++) for(int v=-1;v<=1;v++) cv.P(x,v,Gold);
            cv.Disc(shaft+3f,0.5f,3.1f,Gold);
            // A small cross tops the head disc, with its arms one pixel around x=shaft+7.
            cv.P(shaft+6,0,Gold); cv.P(shaft+7,0,Gold); cv.P(shaft+8,0,Gold); cv.P(shaft+7,-1,Gold); cv.P(shaft+7,1,Gold);
            // A guard is drawn on the last shaft column at rows ±2 and ±3, leaving the shaft's own
            // rows alone.
            for(int v=-3;v<=3;v++) if(Math.Abs(v)>=2) cv.P(shaft-1,v,Gold);
            cv.Shade();
            for(int i=0;i<n && 1+3*i<shaft-1;i++){ int x=1+3*i;
                cv.Tint(x,-1,Light(SC(k.G[i]),0.3f),2); cv.Tint(x,0,SC(k.G[i]),2); cv.Tint(x,1,Dark(SC(k.G[i]),0.3f),2); }
            Glyph(cv,shaft+2,-1,k.Lead,White,SC(k.Lead),2);
        }

        private static void FRod(Kit k)
        {
            // The part is drawn upward, so negative v runs along the blade, with 6 to 10 pixels
            // above the grip.
            Cv cv=k.Cv; int n=k.N, blade=6+Math.Min(n,4);
            cv.Box(-1,-1,3,2,Iron);
            for(int v=-blade;v<=-2;v++) cv.P(0,v,Copper);
            cv.Disc(0.5f,-blade-0.5f,1.2f,Chrome);
            cv.Shade();
            // Up to four band pairs go at v=-3,-5,-7,-9, which stays inside even the shortest
            // blade of 6.
            for(int i=0;i<n && i<4;i++){ int v=-3-2*i; uint c=SC(k.G[i]); cv.P(-1,v,c,2); cv.P(1,v,c,2); }
            uint st=Light(SC(k.New),0.35f);
            cv.P(-2,-blade-2,st,4); cv.P(-3,-blade-3,st,4); cv.P(2,-blade-2,st,4); cv.P(3,-blade-1,st,4); cv.P(4,-blade-2,st,4);
        }

        private static void FPropeller(Kit k)
        {
            Cv cv=k.Cv; int n=k.N;
            for(int y=-3;y<=0;y++) for(int x=-3;x<=3;x++){ float rx=x/3.5f, ry=(y+0.5f)/3.5f; if(rx*rx+ry*ry>1f) continue;
                // Columns are split evenly across the last min(n,4) entries; with two entries, x
                // -3 to 0 take the first and x 1 to 3 the second.
                int bi=Clamp((x+3)*Math.Min(n,4)/7,0,Math.Min(n,4)-1); cv.P(x,y,Light(SC(k.G[n-Math.Min(n,4)+bi]),0.1f)); }
            cv.P(0,-4,Red); cv.P(0,-5,Iron);
            cv.Shade();
            {
            int len=2+Math.Min(n,4);
            // The left and right blades tip one row down and one row up at their last pixel.
            for(int l=1;l<=len;l++){ cv.P(-l,-6+(l==len?1:0),Yellow,2); cv.P(l,-6-(l==len?1:0),Blue,2); }
            }
            cv.P(0,-6,Red,2);
        }

        private static void FSpyglass(Kit k)
        {
            Cv cv=k.Cv; int n=k.N, s=1+Math.Min(n,3);
            int x=-5; cv.P(-2,-1,WoodD); cv.P(1,-1,WoodD); cv.P(-2,0,WoodD); cv.P(1,0,WoodD);
            var lens=new List<int[]>();
            // Segments are 4 columns wide, the first in leather, and their half-height shrinks
            // from 2 to 1 at the third segment.
            for(int i=0;i<s;i++){ int apW=Math.Max(1,2-i/2); int segW=4;
                for(int l=0;l<segW;l++) for(int v=-3-apW;v<=-3+apW;v++) cv.P(x+l,v,i==0?Leather:Brass);
                lens.Add(new[]{x,apW,i}); x+=segW;
            }
            cv.Shade();
            // Each segment after the first tints its leading column with an entry chosen by
            // segment index, held below n.
            foreach(var le in lens) if(le[2]!=0){ var g=k.G[Math.Min(n-1,le[2]-1)]; for(int v=-3-le[1];v<=-3+le[1];v++) cv.Tint(le[0],v,SC(g),2); }
            { uint t=SC(k.G[0]); for(int i=1;i<n;i++) t=Mix(t,SC(k.G[i]),1f/(i+1)); cv.P(x,-3,Light(t,0.4f),4); }
            cv.Tint(-5,-3,Dark(Leather,0.4f),2);
        }

        private static void FCapacitor(Kit k)
        {
            Cv cv=k.Cv; int n=k.N, sz=5+Math.Min(n,4);
            // From top to bottom come the copper terminal, an iron cap, the glass body of sz rows
            // and a second iron cap.
            int top=4; cv.P(0,1,Copper); cv.P(0,2,Copper); cv.Box(-2,3,5,1,Iron); cv.Box(-2,top,5,sz,0xFF9AC8E0); cv.Box(-2,top+sz,5,1,Iron);
            cv.Shade();
            // The lower half of the glass, from sc2 down, is filled with steel and carries the
            // lead glyph.
            int sc2=top+sz/2;
            for(int y=sc2;y<top+sz;y++) for(int x=-2;x<=2;x++) cv.P(x,y,Steel,2);
            Glyph(cv,-1,sc2,k.Lead,Dark(SC(k.Lead),0.1f),0,2);
            int win=Math.Min(n,4);
            // Windows stack upward from sc2-1 and stop at the top row; n=4 gives sz=9 and sc2=8,
            // so only rows 7, 6 and 5 are drawn.
            for(int i=0;i<win;i++){ int y=sc2-1-i; if(y<=top) break;
                for(int x=-1;x<=1;x++) cv.P(x,y,Light(SC(k.G[n-win+i]),0.25f),4); }
            // The copper wire fills whatever rows are left above the windows, and none are left
            // when n=4.
            for(int y=top;y<sc2-win;y++) cv.P(0,y,Copper,2);
            cv.P(-2,top+1,White,2);
        }

        private static void FCylinder(Kit k)
        {
            // The radius is 3.4 for n=1 and grows 0.3 per entry up to 4.6.
            Cv cv=k.Cv; int n=k.N; float r=Math.Min(4.6f,3.4f+0.3f*(n-1));
            cv.Disc(0.5f,0.5f,r,Steel);
            cv.Shade();
            // Six chambers start straight up at -90° and step 60°, placed at radius r-1.6 and
            // rounded to the nearest pixel.
            for(int ch=0;ch<6;ch++){ double ang=2*Math.PI*ch/6-Math.PI/2;
                int x=(int)Math.Floor(0.5+(r-1.6f)*Math.Cos(ang)), y=(int)Math.Floor(0.5+(r-1.6f)*Math.Sin(ang));
                uint c=SC(k[ch]); cv.P(x,y,Brass,2); cv.P(x,y,ch<n?c:Dark(Steel,0.5f),2); cv.Tint(x+1,y,Dark(Steel,0.45f),2); }
            cv.P(0,0,Chrome,2); cv.Tint(-(int)r+1,0,Light(Steel,0.4f),2);
        }

        private static void FWindup(Kit k)
        {
            Cv cv=k.Cv; int n=k.N;
            for(int x=1;x>=-3;x--) cv.P(x,0,Steel);
            cv.Disc(-5.5f,-2.5f,2.6f,Brass); cv.Disc(-5.5f,3.5f,2.6f,Brass); cv.Box(-6,-1,2,3,Brass);
            cv.Shade();
            // The two lobes take glyphs from G[0] and k[1], and entries 2 to 4 band the shaft
            // leftward from x=-1.
            Glyph(cv,-7,-4,k.G[0],SC(k.G[0]),Dark(Brass,0.35f),2);
            Glyph(cv,-7,2,k[1],SC(k[1]),Dark(Brass,0.35f),2);
            for(int i=2;i<n && i<5;i++) cv.Tint(-1-(i-2),0,SC(k.G[i]),2);
        }

        private static void FGunbelt(Kit k)
        {
            Cv cv=k.Cv; int n=k.N, cells=4+Math.Min(n,4);
            // The belt runs from -run to run with cells holes, and the middle hole, index cells/2,
            // is kept for the lead glyph.
            int run=cells+2; var holes=Hang(cv,-run,1f,run,1f,1.4f,cells,Leather,0.9f);
            cv.Shade();
            // Every other hole shows a cartridge: a kit colour two pixels above it and brass one
            // pixel above.
            foreach(var h in holes) if(h[2]!=cells/2){ uint c=SC(k[h[2]]); cv.P(h[0],h[1]-2,c,2); cv.P(h[0],h[1]-1,Brass,2); }
            var sh=holes[cells/2]; Glyph(cv,sh[0]-1,sh[1]-1,k.Lead,Dark(SC(k.Lead),0.1f),Brass,2);
        }

        private static void FHandle(Kit k)
        {
            // Width is 7, 9 or 11, and x0=-w/2 centres it; w=7 gives x0=-3.
            Cv cv=k.Cv; int n=k.N, w=7+Math.Min(n-1,2)*2, x0=-w/2;
            uint body=Mix(k.Body,GMD,0.35f);
            cv.Box(x0,-2,2,2,body,1); cv.Box(x0+w-2,-2,2,2,body,1); cv.Box(x0,-4,w,2,body,1);
            cv.Shade();
            // Bands fill the top bar between the posts' inner edges, two rows each, one per entry.
            for(int i=0;i<n && i<w-4;i++){ int x=x0+2+i; cv.Tint(x,-4,Light(SC(k.G[i]),0.2f),2); cv.Tint(x,-3,SC(k.G[i]),2); }
        }

        /// <summary>
        /// Returns null when the canvas's state has no plan.
        /// </summary>
        internal static string FormOf(Cv cv,string slot)=> cv.St.Plan==null?null:cv.St.Plan.FormOf(slot);

        /// <summary>
        /// Plain substring test, so case has to match.
        /// </summary>
        private static bool Named(string n,params string[] w){ foreach(var s in w) if(n.Contains(s)) return true; return false; }
        private static int Pick(int seed,string slot,int count)
        {
            // The slot's characters feed a 17/31 polynomial hash that wraps on overflow, and Hash
            // mixes it with the seed; a count of 0 or 1 always gives 0.
            if(count<=1) return 0; int h=17; foreach(char c in slot) h=h*31+c;
            return (int)(Hash(seed,h,7)%(uint)count);
        }
        private static void One(Plan p,int seed,string slot,params object[] opts)
        {
            // opts alternates an Anchor with a form string, so the pair count is half the length
            // and the index chosen is doubled.
            int i=Pick(seed,slot,opts.Length/2)*2; var a=(Anchor)opts[i]; var f=(string)opts[i+1];
            // The slot is cleared in both maps first, so an anchor of None or a null form leaves
            // that map without the slot.
            p.At.Remove(slot); p.Form.Remove(slot);
            if(a!=Anchor.None) p.At[slot]=a; if(f!=null) p.Form[slot]=f;
        }

        /// <summary>
        /// Matched as substrings of the name; " saa" has a leading space, so it only matches after
        /// a space.
        /// </summary>
        public static bool IsRevolver(string n)=> Named(n,"revolver","colt"," saa","magnum","judge","derringer","peacemaker","six-shooter","sixshooter","smiley","shades","38 special","big iron","hexagun");
    }
}
