/*
 * Paints small pixel sprites, one private method per part form, each taking a Kit and drawing onto
 * its canvas k.Cv with coordinates around a local origin. Every method sizes its base shape from
 * the gene count k.N, usually clamped so long builds stop growing, and colours its details from
 * genes in k.G, k.Lead or k.New through SC. Most methods draw the base body, call cv.Shade() once,
 * and only then add gene-coloured pips, glyphs and tints, so those overlays are laid down after
 * shading. Where several genes are shown but space is limited, the methods mostly take the last
 * few genes by indexing k.G[n-show+i].
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using GungeonRounds;

namespace GungeonRounds.Fx
{
    /// <summary>
    /// Per-slot, per-gene sprite FORGE. Every gene in a build contributes a small recognizable
    /// piece of its own colour and its OWN glyph, so two builds of the same part look like
    /// two different parts and you can read a build off its sprite.
    /// </summary>
    public static partial class PartForge
    {
        // ------------------------------------------------------------------ the bore

        private static void FBolts(Kit k)
        {
            var cv=k.Cv; int n=k.N;
            // At most three bores are shown, taken from the newest genes (k.G[n-1-i]); the loop
            // runs from the outermost bore inward so the newest gene's bore, at row 0, is drawn
            // last and on top.
            int show=Math.Min(3,n);
            int[] hem=new int[]{0,-2,2};
            for(int i=show-1;i>=0;i--)
            {
                var g=k.G[n-1-i]; int hm=hem[i];
                // Length grows by 2 per gene, capped at 17, and each outer bore is 2 shorter per
                // step: for n=3 the rows +2, -2 and 0 reach 9, 11 and 13, belonging to G[0], G[1]
                // and G[2].
                int reach=Clamp(9+2*(n-1),9,17)-i*2;
                for(int x=-4;x<reach;x++)cv.P(x,hm,Wood);
                uint sc=SC(g);
                cv.P(-4,hm-1,sc);cv.P(-3,hm-1,sc); cv.P(-4,hm+1,sc);cv.P(-3,hm+1,sc);
                cv.P(-5,hm-1,Light(sc,0.3f));cv.P(-5,hm+1,Light(sc,0.3f));
                // The tip is stamped at x=reach, just past the last wood pixel; any Id not listed
                // falls to the four-pixel steel tip in the default case.
                switch(g.Id)
                {
                    case "leech_barrel":
                        cv.P(reach,hm,Blood); cv.P(reach+1,hm,Blood); cv.P(reach+2,hm,Crimson);
                        cv.P(reach,hm-1,Blood); cv.P(reach,hm+1,Blood); cv.P(reach-1,hm-2,Crimson); cv.P(reach-1,hm+2,Crimson);
                        break;
                    case "drill_bit":
                        for(int x=0;x<3;x++)cv.P(reach+x,hm,Steel);
                        cv.P(reach,hm-1,Steel);cv.P(reach,hm+1,Steel);
                        break;
                    case "big_iron":
                        for(int y=-2;y<=2;y++)cv.P(reach,hm+y,Gold);
                        for(int y=-1;y<=1;y++)cv.P(reach+1,hm+y,Gold);
                        cv.P(reach+2,hm,Gold);
                        break;
                    case "frostfire_barrel":
                        cv.P(reach,hm-1,IceL);cv.P(reach,hm,IceL);cv.P(reach,hm+1,Fire);cv.P(reach+1,hm,Purple);cv.P(reach+2,hm,FireY,4); break;
                    case "tri_barrel":
                        for(int y=-1;y<=1;y++)cv.P(reach,hm+y,Steel);
                        cv.P(reach+1,hm-1,Steel);cv.P(reach+2,hm,Steel);cv.P(reach+1,hm+1,Steel);
                        break;
                    case "serpent_barrel":
                        for(int c=0;c<3;c++)cv.P(reach+c, hm + ((c%2)==0?0:-1), 0xFF4F8A45);
                        cv.P(reach+3,hm+1,Red);
                        break;
                    case "boomerang_barrel":
                        cv.P(reach,hm,WoodL);cv.P(reach+1,hm,WoodL);cv.P(reach+2,hm+1,WoodL);cv.P(reach+1,hm+2,WoodL);
                        break;
                    case "mirror_chamber":
                        for(int y=-1;y<=1;y++){cv.P(reach,hm+y,Chrome);cv.P(reach+1,hm+y,Chrome);}
                        cv.P(reach+2,hm,White);
                        break;
                    case "big_bore":
                        for(int y=-1;y<=1;y++){cv.P(reach,hm+y,Brass);cv.P(reach+1,hm+y,Brass);}
                        break;
                    default:
                        cv.P(reach,hm-1,Steel);cv.P(reach,hm,Steel);cv.P(reach,hm+1,Steel);cv.P(reach+1,hm,Steel);
                        break;
                }
            }
            cv.Shade();
        }

        // ------------------------------------------------------------------ the jets

        private static void FJets(Kit k)
        {
            var cv=k.Cv; int n=k.N;
            float cx=k.BulbCx,cy=k.BulbCy,br=k.BulbR;
            // Plume length: n=1 gives 8 and each gene adds 3 until the clamp at 18, so n=4 gives
            // 17 and n≥5 gives 18.
            int reach=Clamp(8+3*(n-1),8,18);
            int xp=(int)Math.Floor(cx);
            for(int s=-1;s<=1;s+=2)
            {
                // Two plumes leave the bulb on opposite sides: the negative-y one starts 1 past
                // the bulb radius and runs the full reach, the positive-y one starts 7 past and is
                // half as long.
                int y0=s<0?1:7;
                int steps=s<0?reach:reach/2;
                for(int i=0;i<steps;i++)
                {
                    // The colour walks through the genes from root to tip: with n=2 and steps=11,
                    // i=5 gives t*n≈0.91 and G[0], while i=6 gives ≈1.09 and G[1]; Math.Min stops
                    // t*n from indexing past the last gene.
                    int y=(int)Math.Floor(cy+s*(br+y0+i));
                    float t=(float)i/steps;
                    uint tinted=Light(SC(k.G[Math.Min(n-1,(int)(t*n))]),0.25f+0.25f*(1-t));
                    // Beyond 85% of the length every odd step is skipped, breaking up the end of
                    // the plume.
                    if(t>0.85f&&(i&1)==1) continue;
                    cv.P(xp,y,i<2?White:Light(tinted,0.45f),4);
                    if(i<steps*0.35f){cv.P(xp-1,y,Dark(tinted,0.15f),4);cv.P(xp+1,y,Dark(tinted,0.15f),4);}
                }
                if(s<0)
                {
                    int rows=Math.Min(n,4);
                    for(int r=0;r<rows;r++)
                    {
                        // Glyph rows are spread along the long plume past step 3: for n=2,
                        // steps=11 they land at i=4 and i=7; y uses the same formula as the
                        // negative-side plume so each glyph sits on it.
                        int i=3+(int)((r+0.3f)*(steps-4)/Math.Min(n,4));
                        var g=k.G[n-rows+r]; int y=(int)Math.Floor(cy-(br+y0+i));
                        Glyph(cv,xp-1,y-1,g,Light(SC(g),0.55f),0u,4);
                    }
                }
            }
        }

        // ------------------------------------------------------------------ the flash hider / brake (MUZZLE FIRE)
        //
        // The vents fan FROM the muzzle, small at the root and spreading going out,
        // so they read as flames.
        private static void FFlames(Kit k)
        {
            var cv=k.Cv; int n=k.N;
            for(int y=-2;y<=2;y++){cv.P(0,y,Iron);cv.P(1,y,Mix(Iron,Copper,0.4f));}
            cv.Shade();
            // Up to four flame vents, one per most recent gene, each longer than the last (4, 6,
            // 8, 10 pixels).
            int show=Math.Min(n,4);
            for(int r=0;r<show;r++)
            {
                var g=k.G[n-show+r];
                uint c=SC(g);
                int start=4+2*r;
                // Vent rows alternate around the axis: r=0,1,2,3 give y0=0, 1, -1, 2.
                int y0=r%2==0?-1:1; y0*=(r+1)/2;
                for(int i=0;i<start;i++)
                {
                    // A sine offset of under one pixel makes each vent waver; the phase r keeps
                    // neighbouring vents out of step.
                    int y=y0+(int)Math.Round(Math.Sin(i*0.9+r)*0.8);
                    uint flame=Mix(Light(c,0.3f),FireY,(float)i/start);
                    cv.P(2+i,y,flame,4);
                    // The first half of each vent gets a second pixel on the side away from the
                    // axis, so the flame is thick at the root and thin at the tip.
                    if(i<start/2)cv.P(2+i,y+(y0>=0?1:-1),Mix(c,Fire,0.4f),4);
                }
            }
            Glyph(cv,3,-1,k.Lead,White,0u,4);
        }

        // The speaker: a stepped cone with a chrome rim, a sound arc per gene ahead of it.
        private static void FSpeaker(Kit k)
        {
            var cv=k.Cv; int n=k.N;
            // Cone half-heights by column: x=0 spans 3 rows, x=3 spans 9, and that last column is
            // the chrome rim.
            int[] half={1,2,3,4};
            for(int x=0;x<4;x++)
                for(int y=-half[x];y<=half[x];y++)cv.P(x,y,x==3?Chrome:0xFF2A2428);
            cv.Shade();
            for(int y=-2;y<=2;y++)cv.Tint(2,y,Dark(SC(k.Lead),0.2f),2);
            cv.Tint(1,0,SC(k.Lead),2);
            for(int i=0;i<n&&i<5;i++)
            {
                // The arcs use the newest genes, at most five, with the oldest of them on the
                // innermost arc.
                uint c=Light(SC(k.G[n-Math.Min(n,5)+i]),0.3f);
                float r=3f+2f*i;
                // The colour callback returns a colour only where Math.Cos(a) exceeds 0.45, a
                // wedge of about 63 degrees either side of the +x direction, and 0 elsewhere, so
                // each ring draws as an arc in front of the cone.
                Ring(cv,3.5f,0.5f,r,r*1.15f,0f,(x,y,a)=>Math.Cos(a)>0.45?c:(uint)0,4);
            }
        }

        // The flare: four rays from the centre, the horizontal ones longer.
        private static void FFlare(Kit k)
        {
            var cv=k.Cv; int n=k.N;
            // Ray reach is 2+n held between 3 and 7, so n=1 gives 3 and n≥5 gives 7.
            int reach=Clamp(2+n,3,7);
            int[][] dir={new int[]{1,0},new int[]{0,-1},new int[]{-1,0},new int[]{0,1}};
            for(int d=0;d<4;d++)
            {
                uint c=Light(SC(k[d]),0.3f);
                // Even d are the horizontal rays, running s=2..reach, while vertical rays stop at
                // reach-2: for n=3 that is four pixels versus two, and at n=1 the vertical rays
                // draw nothing.
                for(int s=2;s<(d%2==0?reach+1:reach-1);s++)
                    cv.P(2+dir[d][0]*s,dir[d][1]*s,s>reach-2?c:Light(c,0.4f),4);
            }
            Glyph(cv,1,-1,k.Lead,SC(k.Lead),White,2);
        }

        // ------------------------------------------------------------------ the sights

        private static void FTuner(Kit k)
        {
            var cv=k.Cv; int n=k.N;
            // A stalk runs up from the mount into a 7x6 housing whose four corners are erased to
            // round it.
            cv.Box(-1,-1,3,2,Iron);cv.P(0,-2,Iron);cv.P(0,-3,Iron);
            cv.Box(-3,-9,7,6,0xFF26262E);
            cv.Erase(-3,-9);cv.Erase(3,-9);cv.Erase(-3,-4);cv.Erase(3,-4);
            cv.Shade();
            cv.Box(-2,-8,5,4,0xFF183A28,2);
            Glyph(cv,-1,-8,k.Lead,Light(SC(k.Lead),0.35f),0u,4);
            // A five-pixel row across the housing whose middle pixel takes the New gene's colour.
            for(int i=-2;i<=2;i++)cv.P(i,-5,i==0?Light(SC(k.New),0.4f):0xFF2A5A3A, i==0?(byte)4:(byte)2);
            // A row of up to five dots above the housing, one per most recent gene.
            for(int k2=0;k2<n&&k2<5;k2++) cv.P(-2+k2,-10,SC(k.G[n-Math.Min(n,5)+k2]),2);
        }
        // The eyeball: three lid tints on its back arc plus one sigil per extra gene.
        private static void FEye(Kit k)
        {
            var cv=k.Cv; int n=k.N;
            // Radius grows 0.4 per gene from 2.6 and stops at 4.2 (reached at n=5); cy puts the
            // bottom of the eyeball near y=0.
            float R=Math.Min(4.2f,2.6f+0.4f*(n-1));
            float cx=0.5f, cy=0f-R+0.5f;
            cv.Disc(cx,cy,R,0xFFE8E0F0);
            cv.Shade();
            // Iris lit by the gene mix.
            uint b=SC(k.G[0]); for(int i=1;i<n;i++)b=Mix(b,SC(k.G[i]),1f/(i+1));
            cv.Disc(cx+0.4f,cy,R*0.62f,b,2);
            cv.Disc(cx+0.6f,cy,R*0.30f,Black,2);
            cv.P((int)(cx-R*0.2f),(int)(cy-R*0.4f),White,2);
            for(int i=0;i<3;i++){int lx=(int)(cx-R+1+i);int ly=(int)(cy+(i-1)*1.2f);cv.Tint(lx,ly,0xFFB070C0,2);}
            for(int i=1;i<n&&i<5;i++)
            {
                // Sigils sit on an ellipse outside the ball at angles 1.1π, 1.65π, 2.2π and 2.75π
                // for genes 1 to 4; the first gene has none since it already colours the iris.
                double th=Math.PI*(1.1+0.55*(i-1));
                int sx=(int)Math.Floor(cx+(R+2.6f)*Math.Cos(th)), sy=(int)Math.Floor(cy+(R+2f)*Math.Sin(th));
                // Each sigil is a 2x2 block darkening from one corner, plus a highlight placed on
                // the side away from the ball.
                uint sc=SC(k.G[i]);cv.P(sx,sy,sc,2);cv.P(sx+1,sy,Dark(sc,0.2f),2);cv.P(sx,sy+1,Dark(sc,0.3f),2);cv.P(sx+1,sy+1,Dark(sc,0.45f),2);cv.P(sx+(Math.Cos(th)>0?-1:2),sy,Light(sc,0.3f),4);
            }
            cv.P(-1,1,PurpleL,4);cv.P(2,2,Purple,4);
        }
        // The holo sight: an iron base, a corner pip per gene around the lens, and a
        // seed-picked crown style.
        private static void FHolo(Kit k)
        {
            var cv=k.Cv; int n=k.N;
            cv.Box(-2,2,5,2,Iron);
            cv.Shade();
            uint lens=Light(SC(k.Lead),0.25f);
            // The lens frame widens by 2 and heightens by 1 per extra gene, up to two extra genes:
            // 7x5 at n=1, 11x7 at n≥3; y0 puts the lens's bottom row at y=0.
            int w=7+2*Math.Min(n-1,2), h=5+Math.Min(n-1,2);
            int x0=-w/2, y0=-h+1;
            for(int s=-1;s<=1;s+=2)for(int y=0;y<=1;y++)cv.P(s*(1+y),y,Dark(lens,0.2f),4);
            int pips=Math.Min(n,4);
            for(int i=0;i<pips;i++)
            {
                uint c=Light(SC(k.G[n-pips+i]),0.25f);
                // Bit 0 of i picks the left or right column and bit 1 the top or bottom row, so
                // corners go top-left, top-right, bottom-left, bottom-right; sx and sy point
                // inward to make an L-shaped pip.
                int x=(i&1)==0?x0:x0+w-1, y=(i&2)==0?y0:y0+h-1;
                int sx=(x==x0)?1:-1, sy=(y==y0)?1:-1;
                cv.P(x,y,c,4);cv.P(x+sx,y,c,4);cv.P(x,y+sy,c,4);
            }
            // Corners without a gene get the same L in the plain lens colour, so all four corners
            // are always marked.
            for(int i=pips;i<4;i++)
            {
                int x=(i&1)==0?x0:x0+w-1, y=(i&2)==0?y0:y0+h-1;
                int sx=(x==x0)?1:-1, sy=(y==y0)?1:-1;
                cv.P(x,y,lens,4);cv.P(x+sx,y,lens,4);cv.P(x,y+sy,lens,4);
            }
            Glyph(cv,x0+w/2-1,y0+h/2-1,k.Lead,lens,0u,4);
            // Crown furniture, seed-stable: every build picks its ring's style,
            // so two one-gene optics no longer clone each other.
            int style=(int)(Hash(k.St.Seed,3,11)%3u);
            float cx=x0+w/2f, cy=y0+h/2f;
            switch(style)
            {
                case 0: // notched ring: dark marks at the four axes
                    Ring(cv,cx,cy,w/2f+1.5f,h/2f+1.5f,0f,(x,y,a)=>Math.Abs(Math.Cos(a))<0.3||Math.Abs(Math.Sin(a))<0.3?Dark(lens,0.15f):(uint)0,4);
                    break;
                case 1: // chevrons framing up
                    // For w=7, span=5 and k3=0,2,4, two diagonals rise inward from 5 columns
                    // either side of (int)cx.
                    int span=w/2+2;
                    for(int k3=0;k3<=span;k3+=2){cv.P((int)cx+k3-span,(int)cy-k3,Dark(lens,0.2f),4);cv.P((int)cx+span-k3,(int)cy-k3,Dark(lens,0.2f),4);}
                    break;
                default: // one tiny crown tick per gene, centered above the body
                    // One tick per early gene, up to three, each 2 rows higher than the last,
                    // starting 2 above the lens top.
                    for(int i=0;i<Math.Min(n,3);i++)
                    {
                        int yy=y0-2-2*i; uint c=Light(SC(k.G[i]),0.2f);
                        cv.P((int)cx,yy,c,4);cv.P((int)cx-1,yy+1,c,4);cv.P((int)cx+1,yy+1,c,4);
                    }
                    break;
            }
        }

        // ------------------------------------------------------------------ the extender

        // The pilot: a short steel rod with an iron cap and a flame strand per gene above it.
        private static void FPilot(Kit k)
        {
            var cv=k.Cv; int n=k.N;
            for(int y=-3;y<=0;y++)cv.P(0,y,Steel);
            cv.Box(-1,-4,3,1,Iron);
            cv.Shade();
            Glyph(cv,1,-3,k.Lead,SC(k.Lead),0u,2);
            for(int k2=0;k2<n&&k2<3;k2++)
            {
                // Up to three strands from the newest genes, at x=-1, 0 and 1.
                var g=k.G[n-Math.Min(n,3)+k2]; int px=-1+k2;
                // Strand length is 3, plus 2 for the middle strand, plus 1 when the gene's Rank is
                // at least 2 (Rank/2 capped at 1).
                int len=3+(k2==1?2:0)+Math.Min(1,g.Rank/2);
                for(int i=0;i<len;i++) cv.P(px,-5-i,Mix(Light(SC(g),0.2f),FireY,(float)i/len),4);
            }
        }
        // The icicle spike: a three-wide Ice lance, a side branch per extra gene.
        private static void FIcicle(Kit k)
        {
            var cv=k.Cv; int n=k.N;
            // Lance length is 5 plus the gene count up to four, so 6 to 9 rows above the base.
            int L=5+Math.Min(n,4);
            for(int y=-L;y<=0;y++)for(int x=-1;x<=1;x++)cv.P(x,y,Ice);
            cv.P(0,-L-1,IceL);
            var br=new System.Collections.Generic.List<int[]>();
            for(int i=1;i<n&&i<5;i++)
            {
                var g=k.G[i]; uint c=Mix(IceL,SC(g),0.45f);
                // Branches alternate sides, odd genes on the negative side: genes 1 to 4 start at
                // x=-2, 2, -3, 3; length is 2 plus Rank, with Rank capped at 2.
                int side=(i%2==1)?-1:1, ox=side*(2+(i-1)/2), len=2+Math.Min(2,g.Rank);
                for(int t=0;t<len;t++) cv.P(ox+side*(t/2),-t,c);
                // The point one row beyond each branch's last pixel is kept with its colour,
                // stored through an unchecked int cast because the list holds int arrays, and lit
                // only after Shade.
                br.Add(new int[]{ox+side*(len/2),-len,unchecked((int)c)});
            }
            cv.Shade();
            for(int y=-L;y<=0;y++){cv.Tint(-1,y,IceL,2);cv.Tint(1,y,Dark(Ice,0.25f),2);}
            Glyph(cv,-1,-4,k.Lead,SC(k.Lead),0u,2);
            cv.P(0,-L,White,4);
            foreach(var b2 in br) cv.P(b2[0],b2[1],Light((uint)b2[2],0.5f),4);
        }
        // The eyestalk bundle: one to three stalks, eyeballs at the tips.
        private static void FEyestalk(Kit k)
        {
            var cv=k.Cv; int n=k.N;
            int show=Math.Min(3,n);
            uint flesh=Mix(k.Body,0xFFB0607A,0.5f);
            var eyes=new System.Collections.Generic.List<int[]>();
            for(int k2=0;k2<show;k2++)
            {
                // With three stalks the bases are x=-3, -1, 1 and the heights 5, 7 and 6, the last
                // cut by 3 so the outer stalks differ.
                int baseX=-1+k2*2 - (show-1), topH=5+k2*2 - (show==3&&k2==2?3:0);
                // Tips fan outward from the middle: for three stalks the eye centres land at
                // x=-3.5, 0 and 3.5.
                float ex=baseX+(k2-(show-1)/2f)*1.5f+1f;
                Stroke(cv,Bez(baseX+0.5f,0.5f,baseX+0.5f,-topH*0.6f,ex,-topH),0.9f,0.6f,t=>flesh,1);
                cv.Disc(ex,-topH-1.4f,1.9f,0xFFF0ECE4);
                // Each eye's floored centre and gene index are saved so the iris goes on after
                // Shade.
                eyes.Add(new int[]{(int)Math.Floor(ex),(int)Math.Floor(-topH-1.4f),n-show+k2});
            }
            cv.Shade();
            foreach(var e in eyes)
            {
                var g=k.G[e[2]]; uint irc=SC(g);
                // The pixel right of the iris is written twice, and the second write leaves it
                // Black.
                cv.P(e[0],e[1],irc,2);cv.P(e[0]+1,e[1],Dark(irc,0.3f),2);cv.P(e[0]+1,e[1],Black,2);cv.P(e[0],e[1]-1,irc,2);
            }
        }
        private static void FFlower(Kit k)
        {
            var cv=k.Cv; int n=k.N;
            // Stem length 5 to 8 rows, then the bloom is centred 2.5 above the stem top.
            int L=4+Math.Min(n,4);
            for(int y=-L;y<=0;y++)cv.P(0,y,0xFF3A8A3A);
            cv.P(1,-2,0xFF4CA24A);cv.P(2,-3,0xFF6AC85A);
            float cx=0.5f, cy=-L-2.5f;
            // Six petals at n=1, one more per extra gene up to eight, spaced evenly on a circle of
            // radius 2.5.
            int pets=6+Math.Min(2,n-1);
            for(int i=0;i<pets;i++)
            {
                double th=2*Math.PI*i/pets;
                cv.Disc(cx+2.5f*(float)Math.Cos(th), cy+2.5f*(float)Math.Sin(th), 1.2f, Light(SC(k[i]),0.1f));
            }
            cv.Shade();
            Glyph(cv,-1,(int)Math.Floor(cy)-1,k.Lead,GoldD,Yellow,2);
        }
        private static void FSkull(Kit k)
        {
            var cv=k.Cv; int n=k.N;
            uint bone=Mix(Bone,k.Body,0.2f);
            // A 7x6 cranium stamp anchored at (-3,-7) with '#' cells in bone; three teeth follow
            // at y=-1.
            cv.Stamp(-3,-7,new string[]{".#####.","#######","#######","#######",".#####.","..###.."},"#",new uint[]{bone});
            cv.P(-2,-1,bone);cv.P(0,-1,bone);cv.P(2,-1,bone);
            for(int i=1;i<n&&i<5;i++)
            {
                // Horn columns for genes 1 to 4 come out as x=-2, 2, -1, 3, and px2 steps one
                // further out for the second, higher pixel.
                var g=k.G[i]; int x=-2+((i-1)%2)*4+((i-1)/2); uint c=Mix(bone,SC(g),0.5f);
                int py=-8; int px2=x>=0?x+1:x-1;
                cv.P(x,py,c); cv.P(px2,py-1,c);
            }
            cv.Shade();
            // The Lead gene's 3x2 glyph pattern is engraved as a dark tint on the brow.
            for(int x=0;x<3;x++)for(int y=0;y<2;y++)
                if(GlyphAt(k.Lead,x,y)) cv.Tint(-1+x,-7+y,Dark(bone,0.45f),2);
            uint sock=SC(k.Lead);
            // Eye sockets span two columns each side at y=-4; their outer pixels are then
            // overdrawn in the Lead colour as a glint.
            cv.Tint(-2,-4,Black,2); cv.Tint(-1,-4,Black,2); cv.Tint(1,-4,Black,2);cv.Tint(2,-4,Black,2);
            cv.P(-2,-4,sock,4);cv.P(2,-4,sock,4);
            cv.Tint(0,-3,Black,2);
            cv.Tint(-1,-2,Black,2);cv.Tint(1,-2,Black,2);
        }
        // The halo: a gold ring, a gem and a spark above it per gene.
        private static void FHalo(Kit k)
        {
            var cv=k.Cv; int n=k.N;
            // Ring size grows with the gene count, R from 4 to 7, and is passed with the fixed 1.4
            // as the ring's two extents, so the halo is a flat ellipse.
            float R=3f+Math.Min(n,4), r=1.4f, cx=0.5f, cy=-1.5f;
            Ring(cv,cx,cy,R,r,0f,(x,y,a)=> Math.Sin(a)>=0?Gold:Light(Gold,0.3f),2);
            int pets=Math.Min(n,5);
            for(int i=0;i<n&&i<5;i++)
            {
                // Gems spread from 0.2π to 0.8π over the shown genes; a lone gem sits at 0.5π,
                // which also avoids dividing by pets-1=0.
                double th=Math.PI*(pets==1?0.5:0.2+0.6*(double)i/(pets-1));
                int x=(int)Math.Floor(cx+R*Math.Cos(th)), y=(int)Math.Floor(cy+r*Math.Sin(th));
                cv.P(x,y,SC(k.G[i]),2);cv.P(x,y-3,Light(SC(k.G[i]),0.5f),4);
            }
            cv.P((int)cx,(int)cy-3,White,4);
        }

        // ------------------------------------------------------------------ the amplifier — the GLOW ORB

        private static void FOrb(Kit k)
        {
            var cv=k.Cv; int n=k.N;
            // Radius grows 0.3 per gene from 2.8 up to 4; cy puts the bottom of the globe near
            // y=0.
            float R=Math.Min(4f,2.8f+0.3f*(n-1)), cx=0.5f, cy=0f-R+0.5f;
            uint glass=Light(SC(k.Lead),0.25f);
            cv.Disc(cx,cy,R,Mix(glass,0xFFB8D8FF,0.4f));
            cv.Shade();
            Glyph(cv,-1,(int)Math.Floor(cy)-1,k.Lead,White,0u,4);
            cv.P((int)(cx-R*0.5f),(int)(cy-R*0.5f),White,2);
            for(int i=1;i<n&&i<5;i++)
            {
                // Satellites for genes 1 to 4 sit at fifths of a turn offset by 0.3 radians, on a
                // slightly flattened ellipse outside the globe.
                double th=2*Math.PI*i/5+0.3;
                cv.P((int)Math.Floor(cx+(R+1.8f)*Math.Cos(th)),(int)Math.Floor(cy+(R+1.4f)*Math.Sin(th)),Light(SC(k.G[i]),0.2f),4);
            }
            cv.P(-1,1,Light(glass,0.4f),4);cv.P(1,2,glass,4);
        }

        // ------------------------------------------------------------------ the cosmetic — the CROWN

        private static void FCrown(Kit k)
        {
            var cv=k.Cv; int n=k.N;
            // Width grows by 2 per extra gene from 5, and left centres the crown on x=0.
            int blocks=5+2*Math.Min(n-1,3), left=-blocks/2;
            cv.Box(left+1,-4,blocks-2,2,Crimson);
            cv.Box(left,-2,blocks,2,Gold);
            // blocks is always odd (5 to 11), so spikes every other column from left land on both
            // ends: 3 to 6 spikes. Heights alternate 3 and 2, and spike pips/2 is raised to 4.
            int pips=(blocks+1)/2;
            var jew=new System.Collections.Generic.List<int[]>();
            for(int i=0;i<pips;i++)
            {
                int x=left+i*2, h=(i%2==0?3:2);
                if(i==pips/2)h=4;
                for(int y=-2-h;y<-2;y++)cv.P(x,y,Gold);
                jew.Add(new int[]{x,-3-h,i});
            }
            cv.Shade();
            // Each spike's jewel takes its colour from k indexed by the spike number.
            foreach(var j in jew) cv.P(j[0],j[1],SC(k[j[2]]),2);
            // The centre column of the band carries the Lead gene's colour.
            cv.Tint(left+blocks/2,-2,SC(k.Lead),2);cv.Tint(left+blocks/2,-1,Dark(SC(k.Lead),0.3f),2);
        }

        // ------------------------------------------------------------------ the magazine

        private static void FBottles(Kit k)
        {
            var cv=k.Cv; int n=k.N;
            // Up to three bottles, 5 wide on a 6-pixel pitch; for show=3, ox=-8 and the bottles
            // start at x=-8, -2 and 4.
            int show=Math.Min(3,n), gap=6, ox=-(show*gap-1)/2;
            uint[] gl={0xFF3A8A4A,0xFF8A5A2A,0xFF7AB8D8};
            for(int k2=0;k2<show;k2++)
            {
                var g=k.G[n-show+k2]; int bx=ox+k2*gap;
                // Glass colour is chosen from three by the Id length plus the slot, so the same
                // gene can appear in different glass in different slots.
                uint glass=gl[(g.Id.Length+k2)%gl.Length];
                // Only the middle slot stands one pixel taller.
                int tall=k2==1?1:0;
                cv.Box(bx,-6-tall,5,6+tall,glass);
                cv.Box(bx+1,-7-tall,3,1,glass); cv.P(bx+2,-8-tall,glass); cv.P(bx+2,-9-tall,glass); cv.P(bx+2,-10-tall,Wood);
            }
            cv.Shade();
            for(int k2=0;k2<show;k2++)
            {
                var g=k.G[n-show+k2]; int bx=ox+k2*gap;
                int tall=k2==1?1:0;
                // Labels and glyphs are drawn after Shade, using the same positions and heights as
                // the bottle loop above.
                cv.Box(bx,-5-tall,5,3,Tan,2);
                Glyph(cv,bx+1,-5-tall,g,Dark(SC(g),0.2f),0u,2);
                cv.P(bx,-6-tall,White,2);
            }
            // A shelf line runs one pixel past each end of the row of bottles.
            for(int x=ox-1;x<=ox+show*gap-1;x++)cv.Tint(x,-1,0xFFB8B8AC,2);
        }
        private static void FPeriscope(Kit k)
        {
            var cv=k.Cv; int n=k.N;
            // Tube height is 4 plus 2 per extra gene, capped at 10 for n≥4.
            int h=4+2*Math.Min(n-1,3);
            uint braw=Light(k.Acc,0.2f);
            for(int y=-h;y<=0;y++)for(int x=-1;x<=1;x++)cv.P(x,y,braw);
            cv.Box(-1,-h-3,4,3,braw);
            cv.Shade();
            // Bands go down the tube every 2 rows from y=-1, one per gene, stopping while 2*k2+1
            // is below h: one band at n=1, five at n≥5.
            for(int k2=0;k2<n&&k2*2+1<h;k2++)for(int x=-1;x<=1;x++)cv.Tint(x,-1-k2*2,SC(k.G[k2]),2);
            // A two-pixel lamp beside the head, coloured from the New gene.
            cv.P(3,-h-2,Light(SC(k.New),0.4f),4);
            cv.P(3,-h-1,SC(k.New),2);
            Glyph(cv,-1,-h-3,k.Lead,White,0u,2);
        }
        private static void FRedDot(Kit k)
        {
            var cv=k.Cv; int n=k.N;
            cv.Box(-3,-1,7,1,Iron);cv.Box(-2,-2,5,1,GMD);
            cv.Box(-3,-6,7,4,Iron);
            // From three genes a side pod is added, tinted later with the third gene's colour.
            if(n>=3){cv.Box(-9,-5,5,3,Iron);cv.P(-6,-2,GMD);}
            for(int i=0;i<n&&i<3;i++)cv.P(-2+2*i,-7,SC(k.G[i]));
            cv.Shade();
            for(int y=-6;y<=-3;y++)cv.Tint(3,y,Light(SC(k.Lead),0.5f),2);
            cv.P(3,-5,SC(k.Lead),4);
            Glyph(cv,-2,-5,k.Lead,Light(SC(k.Lead),0.2f),0u,2);
            if(n>=3)cv.Tint(-9,-4,Light(SC(k.G[2]),0.4f),2);
        }
        // The lens: a glass post with a rising fin per gene and a bright rim at the end.
        private static void FLens(Kit k)
        {
            var cv=k.Cv; int n=k.N;
            uint glass=Mix(k.Body,GMD,0.35f);
            int show=Math.Min(n,3);
            for(int y=-2;y<=2;y++)
            {
                cv.P(0,y,glass);cv.P(1,y,glass);
            }
            for(int g=0;g<show;g++)
            {
                // Fin g sits at x=2+2g and reaches g+2 pixels above and below the axis, so fins
                // grow outward; each also puts a glass pixel just behind it on the axis.
                int tx=2+2*g, half=2+g;
                for(int y=-half;y<=half;y++) cv.P(tx,y,Mix(glass,SC(k.G[n-show+g]),0.5f));
                cv.P(tx+1,0,glass);
            }
            uint gspark=Light(SC(k.Lead),0.3f);
            // The rim goes one column past the last fin's glass pixel: for three fins at x=2, 4,
            // 6, rb=8.
            int rb=2+2*show;
            cv.Shade();
            for(int g=0;g<show;g++){ int tx=2+2*g, half=2+g; uint gc=Light(SC(k.G[n-show+g]),0.4f);
                cv.P(tx,-half-1,gc,4); cv.P(tx,half+1,gc,4);}
            for(int y=-2;y<=2;y++) cv.P(rb,y,y==0?White:gspark,4);
            // Three rays ahead of the rim, each mixed 1/5 more toward black.
            for(int r=1;r<=3;r++) cv.P(rb+r,0,Mix(gspark,0xFF000000,r/5f),4);
        }

        // ------------------------------------------------------------------ the mod

        private static void FSparkGap(Kit k)
        {
            var cv=k.Cv; int n=k.N;
            // Two copper arms reach from x=0 to 3 at y=±3, joined by an iron back post, with
            // chrome balls at their ends.
            for(int x=0;x<=3;x++){cv.P(x,-3,Copper);cv.P(x,3,Copper);}
            cv.P(0,-2,Copper);cv.P(0,2,Copper);
            cv.P(0,-1,Iron);cv.P(0,0,Iron);cv.P(0,1,Iron);
            cv.Disc(4.5f,-2.5f,1.2f,Chrome);cv.Disc(4.5f,3.5f,1.2f,Chrome);
            cv.Shade();
            uint bolt=Light(SC(k.New),0.35f);
            // Offsets give a zigzag bolt down five rows between the balls, centred at x=4.
            int[] sx={-1,0,1,0,-1};
            for(int i=0;i<5;i++)cv.P(4+sx[i],-1+i,bolt,4);
            Glyph(cv,6,-1,k.Lead,White,0u,4);
            // Genes 1 to 3 leave sparks at x=9, 10 and 11, alternating above and below the axis.
            for(int i=1;i<n&&i<4;i++)cv.P(8+i,i%2==0?-2:2,Light(SC(k.G[i]),0.3f),4);
        }
        private static void FBrake(Kit k)
        {
            var cv=k.Cv; int n=k.N;
            // The brake body is h columns wide and 7 rows tall, with h running 5 to 8 with the
            // gene count.
            int h=4+Math.Min(n,4);
            uint braw=Mix(k.Body,GMD,0.4f);
            cv.Box(0,-3,h,7,braw);
            cv.Shade();
            // Ports sit at odd columns, as many as the genes allow and the width fits: (h-1)/2
            // gives 2 at h=5 and 3 at h=8.
            for(int i=0;i<Math.Min(n,(h-1)/2);i++)
            {
                int x=1+2*i;
                // Each port blackens rows ±1 and ±2 and leaves the axis row open, and its end
                // pixels take its gene's colour.
                for(int y=-2;y<=2;y++) if(y!=0)cv.Tint(x,y,Black,2);
                cv.Tint(x,-3,SC(k.G[i]),2);cv.Tint(x,3,Dark(SC(k.G[i]),0.2f),2);
            }
            for(int y=-1;y<=1;y++)cv.Tint(h-1,y,Black,2);
            cv.Tint(h-1,-3,Light(braw,0.4f),2);
        }
    }
}
