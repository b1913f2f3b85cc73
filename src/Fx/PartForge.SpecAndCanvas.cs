/*
 * Defines the inputs for building bullet sprites and the fixed canvas they are drawn on.
 * BulletSpec gathers base pixels, a theme, applied genes and element and effect flags, and Key
 * folds them into one string for telling specs apart. Cv keeps a 100x76 grid of colors in C with a
 * matching per-pixel flag in F, addressed relative to an origin at (46,38). Drawing calls fill the
 * grid, Shade and Outline work over everything drawn so far, and Crop cuts the used area into a
 * Forged image with its anchor moved into cropped-pixel space.
 */
using System;
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace GungeonRounds.Fx {
    public static partial class PartForge {
        // ===== INGREDIENTS =====
        public sealed class BulletSpec{
            public uint[] Px; public int W,H;            // base pixels (object space, fixed extent)
            public Theme Theme;
            public uint Main;                            // theme-claimed body color
            public readonly List<Gene> Genes=new List<Gene>();
            public readonly List<string> GeneSlots=new List<string>();   // mech_ids of applied parts
            public float Burn,Chill,Shock,Toxin;         // stack keys
            public bool Pierce,Bounce,Homing,Split,Chain,Explosive,Crit,Stun,Singularity,Boosted,Shard,Ascended;
            public int Seed, Tier, Frame;                // deterministic roll + ascended stage
            public int Total{get{return Genes.Count;}}
            /// <summary>
            /// Genes are appended in list order, so the same genes in another order give a
            /// different key. Each stack amount is reduced to whether it is above zero, so Burn 0.5
            /// and Burn 3 give the same key.
            /// </summary>
            public string Key(){
                StringBuilder sb=new StringBuilder();
                sb.Append(W).Append('x').Append(H).Append(':').Append(Px!=null?Hash(Px):0).Append(':').Append((int)Theme).Append(':').Append(Seed).Append(':').Append(Frame).Append(':').Append(Tier);
                foreach(Gene g in Genes) sb.Append('|').Append(g.Id);
                sb.Append('|').Append(Burn>0?'b':'-').Append(Chill>0?'c':'-').Append(Shock>0?'s':'-').Append(Toxin>0?'t':'-');
                sb.Append(Pierce?'P':'-').Append(Bounce?'B':'-').Append(Homing?'H':'-').Append(Split?'S':'-').Append(Chain?'C':'-');
                sb.Append(Explosive?'X':'-').Append(Crit?'!':'-').Append(Stun?'z':'-').Append(Singularity?'o':'-').Append(Boosted?'^':'-').Append(Shard?'h':'-').Append(Ascended?'A':'-');
                return sb.ToString();
            }
            /// <summary>
            /// Samples only every third pixel (indices 0, 3, 6 and so on), so a change at index 1
            /// alone leaves the hash unchanged. The arithmetic can overflow and wraps in the
            /// default unchecked context.
            /// </summary>
            static int Hash(uint[] px){int h=17;for(int i=0;i<px.Length;i+=3)h=h*31+(int)px[i];return h;}
        }
        public struct Gene{ public string Id; public uint Accent; public int Rank; public Gene(string id,uint accent,int rank){Id=id;Accent=accent;Rank=rank;} }

        // ===== LAYERS =====
        sealed class BShape{
            public bool[] M; public int W,H,X0,Y0;
            public int Front,Back,Top,Bot; public float Mid;
            /// <summary>
            /// Half the vertical span, never below 1. Top 3 and Bot 4 give 2/2 = 1, and Top equal
            /// to Bot gives 0, which is raised to 1.
            /// </summary>
            public int Hh{get{return Math.Max(1,(Bot-Top+1)/2);}}
            public int Len{get{return Front-Back+1;}}
            /// <summary>
            /// Converts the point to mask-local coordinates by subtracting X0 and Y0. Points
            /// outside the mask bounds count as empty.
            /// </summary>
            public bool In(int x,int y){x-=X0;y-=Y0;return x>=0&&y>=0&&x<W&&y<H&&M[y*W+x];}
            /// <summary>
            /// Returns int.MinValue when the column has no set pixel, so callers must check for
            /// that before using the result.
            /// </summary>
            public int TopAt(int x){for(int y=Top;y<=Bot;y++)if(In(x,y))return y;return int.MinValue;}
            public int BotAt(int x){for(int y=Bot;y>=Top;y--)if(In(x,y))return y;return int.MinValue;}
        }
        internal sealed partial class Cv{
            /// <summary>
            /// Origin-relative coordinates run from -46 to 53 in x and from -38 to 37 in y.
            /// </summary>
            public const int W=100,H=76,OX=46,OY=38;
            public const byte Body=1,Detail=2,Glow=4;
            static int I(int x,int y){return (y+OY)*W+(x+OX);}
            static bool In(int x,int y){return x+OX>=0&&x+OX<W&&y+OY>=0&&y+OY<H;}
            /// <summary>
            /// Writes outside the canvas are dropped silently. The default flag 2 equals Detail.
            /// </summary>
            public void P(int x,int y,uint c,byte f=2){if(!In(x,y))return;C[I(x,y)]=c;F[I(x,y)]=f;}
            public bool On(int x,int y){return In(x,y)&&C[I(x,y)]!=0;}
            public uint Get(int x,int y){return In(x,y)?C[I(x,y)]:0;}
            public byte Flag(int x,int y){return In(x,y)?F[I(x,y)]:(byte)0;}
            public void Erase(int x,int y){if(In(x,y)){C[I(x,y)]=0;F[I(x,y)]=0;}}
            public void Box(int x,int y,int w,int h,uint c,byte f=Body){for(int j=0;j<h;j++)for(int i=0;i<w;i++)P(x+i,y+j,c,f);}
            /// <summary>
            /// Only recolors pixels that already hold a color, so it never adds new shape.
            /// </summary>
            public void Tint(int x,int y,uint c,byte f=Detail){if(On(x,y))P(x,y,c,f);}
            public void Disc(float cx,float cy,float r,uint c,byte f=Body){
                for(int y=(int)Math.Floor(cy-r);y<=(int)Math.Ceiling(cy+r);y++)
                for(int x=(int)Math.Floor(cx-r);x<=(int)Math.Ceiling(cx+r);x++){
                    // Tests pixel centres. With centre (0,0) and r = 1, the four cells whose
                    // centres are (±0.5, ±0.5) lie inside, while (1.5, 0.5) does not, which gives
                    // a 2x2 block.
                    float dx=x+.5f-cx,dy=y+.5f-cy; if(dx*dx+dy*dy<=r*r)P(x,y,c,f);
                }
            }
            /// <summary>
            /// Characters missing from keys are left transparent, and cols is indexed in step with
            /// keys. A color equal to K always gets flag 2. flipX mirrors each row within that
            /// row's own length.
            /// </summary>
            public void Stamp(int x,int y,string[] rows,string keys,uint[] cols,byte f=Detail,bool flipX=false){
                for(int j=0;j<rows.Length;j++){ string row=rows[j];
                    for(int i=0;i<row.Length;i++){ int k=keys.IndexOf(row[i]); if(k<0)continue;
                        int px=flipX?x+row.Length-1-i:x+i, py=y+j; uint col=cols[k];
                        P(px,py,col,col==K?(byte)2:f);
                    }
                }
            }
            public void Shade(){
                // Tests read the snapshot, so a pixel lightened earlier in the loop does not
                // change its neighbours' tests. The first and last rows are skipped.
                uint[] s=(uint[])C.Clone();
                for(int y=1;y<H-1;y++)for(int x=0;x<W;x++){ int idx=y*W+x; if(F[idx]!=Body || s[idx]==0)continue;
                    bool openUp=(s[(y-1)*W+x]==0 || F[(y-1)*W+x]==Glow);
                    bool openDown=(s[(y+1)*W+x]==0 || F[(y+1)*W+x]==Glow);
                    if(openUp && !openDown) C[idx]=Light(s[idx],.30f);
                    else if(openDown && !openUp) C[idx]=Dark(s[idx],.32f);
                }
                // Receives the colors as they were before shading.
                Skin(s);
            }
            /// <summary>
            /// Positions are collected first and painted afterwards, so new outline pixels cannot
            /// spread the outline further and it stays one pixel thick. Glow pixels do not produce
            /// an outline.
            /// </summary>
            public void Outline(uint k){
                List<int> r=new List<int>();
                for(int y=0;y<H;y++)for(int x=0;x<W;x++){ int i=y*W+x; if(C[i]!=0)continue;
                    if(Solid(x+1,y)||Solid(x-1,y)||Solid(x,y+1)||Solid(x,y-1))r.Add(i);
                }
                foreach(int i in r){C[i]=k;F[i]=Detail;}
            }
            bool Solid(int ax,int ay){return ax>=0&&ay>=0&&ax<W&&ay<H&&C[ay*W+ax]!=0&&F[ay*W+ax]!=Glow;}
            public Forged Crop(float ax,float ay){
                int x0=W,y0=H,x1=-1,y1=-1;
                for(int y=0;y<H;y++)for(int x=0;x<W;x++) if(C[y*W+x]!=0){if(x<x0)x0=x;if(y<y0)y0=y;if(x>x1)x1=x;if(y>y1)y1=y;}
                // An empty canvas yields a 1x1 transparent image anchored at 0,0.
                if(x1<0)return new Forged{W=1,H=1,Px=new uint[1],AX=0,AY=0};
                int w=x1-x0+1,h=y1-y0+1; var px=new uint[w*h];
                for(int y=0;y<h;y++)Array.Copy(C,(y+y0)*W+x0,px,y*w,w);
                // Moves the anchor from origin-relative to crop space. With ax 0 and x0 40, AX is
                // 0 + 46 - 40 = 6.
                return new Forged{W=w,H=h,Px=px,AX=ax+OX-x0,AY=ay+OY-y0};
            }
            public uint Mat(uint m){m=MatOf(m);Mats.Add(m);return m;}
            uint MatOf(uint m){
                // Blends toward St.Body by 0.42 when it is set, then applies a theme tint. Themes
                // not listed leave the color unchanged.
                if(St.Body!=0)m=Mix(m,St.Body,.42f);
                switch(St.Theme){
                    case Theme.Bone:m=Mix(m,Bone,.55f);break;case Theme.Void:m=Mix(m,0xFF2A1A3A,.4f);break;case Theme.Ice:m=Mix(m,Ice,.25f);break;
                    case Theme.Fire:m=Mix(m,0xFF3A2220,.25f);break;case Theme.Organic:m=Mix(m,0xFF4A6A3A,.25f);break;case Theme.Junk:m=Mix(m,0xFF7A6A58,.25f);break;
                    case Theme.Military:m=Mix(m,0xFF4A5233,.25f);break;case Theme.Toy:m=Light(m,.15f);break;
                }
                return m;
            }
        }

        // ===== KEY =====
        public sealed class BulletArt{ public Forged Skin,Frame,Front; public int Stage; }

        public sealed class Forged{ public int W,H; public uint[] Px; public float AX,AY; public string Key; }
    }
}
