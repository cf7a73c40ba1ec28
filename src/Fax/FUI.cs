/*
 * Shared look and modal dialogs for the fax screens. Screen DPI and the primary screen's working
 * area are read once, when the type first loads, to pick a layout scale K. The dialogs pass their
 * sizes and fonts through S and F so they follow that scale. The static constructor then hands the
 * palette and scale values to Skin.Init. Each dialog builds a fixed-size form, shows it over the
 * owner and turns the DialogResult into a return value.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Syderio.Fax {
  static class FUI {
    // 색깔은 조직·제품 브랜드 따라가고, 바꾸려면 여기서 손대세요.
    public static readonly Color Red=Color.FromArgb(181,62,54), Deep=Color.FromArgb(140,44,38), Tint=Color.FromArgb(250,233,228), TintLine=Color.FromArgb(240,208,200);
    public static readonly Color Ink=Color.FromArgb(38,26,26), Sub=Color.FromArgb(96,72,66), Soft=Color.FromArgb(252,236,226), Line=Color.FromArgb(230,212,200), Paper=Color.FromArgb(251,246,239);
    /// <summary>
    /// Must stay above K because static initializers run in textual order and Fit reads D; below
    /// it, Fit would see D as 0, get a pixel target of 0 and return 0.
    /// </summary>
    public static readonly float D=Dpi();
    /// <summary>
    /// Only a starting value: Fit overwrites it through its out parameter while K is being
    /// initialized, leaving the number of design-height units it squeezed out.
    /// </summary>
    public static readonly int Sq=0;
    public static readonly float K=Fit(560,80,out Sq);
    /// <summary>
    /// Enlarges fonts by up to 12% when the layout had to shrink. With D=1 and K=1.0: 1.0&lt;1.29,
    /// so Boost=min(1.12,1.3)=1.12. With K=1.298 the test fails and Boost stays 1.
    /// </summary>
    public static readonly float Boost=K<1.3f*D-0.01f?Math.Min(1.12f,1.3f*D/K):1;
    static FUI(){Skin.Init(Red,Tint,TintLine,K,D,Boost);}
    /// <summary>
    /// DpiY/96 floored at 1, so 144 DPI gives 1.5 and anything under 96 DPI gives 1; any failure
    /// reading the DPI also gives 1.
    /// </summary>
    static float Dpi(){try{using(var g=Graphics.FromHwnd(IntPtr.Zero))return Math.Max(1,g.DpiY/96f);}catch{return 1;}}
    /// <summary>
    /// Aims for a scale of 1.3 per DPI unit, keeping 44 px (DPI-scaled) of height and 24 px of
    /// width in reserve. Example at D=1 on a 1366x728 working area: avail=684 and
    /// 684/560≈1.22&lt;1.3, so it squeezes.
    /// </summary>
    static float Fit(int designH,int maxSqueeze,out int sq){
      var pixel=1.3f*D;sq=0;try{var wa=Screen.PrimaryScreen.WorkingArea;float w=wa.Width,h=wa.Height,avail=h-44f*D;
        if(Math.Min(avail/designH,(w-24)/760)>=pixel)return pixel;      // 픽셀 그대로 다 들어감
        // Continuing the example: 560-684/1.3≈33.8, truncated to sq=33, capped at maxSqueeze.
        sq=(int)Math.Max(0,Math.Min(maxSqueeze,designH-avail/pixel));  // 남는 행은 접고(간격만), 안 되면 스크롤
        // Continuing: min(684/527≈1.298, 1342/760≈1.77)=1.298, which is then kept within 0.85 to
        // the pixel target.
        float eff=Math.Min(avail/(designH-sq),(w-24)/760);return Math.Max(0.85f,Math.Min(pixel,eff));
      }catch{return pixel;}
    }
    /// <summary>
    /// The int cast truncates, so S(10) at K=1.298 gives 12.
    /// </summary>
    public static int S(int v){return (int)(v*K);}
    /// <summary>
    /// Dividing by D removes the DPI factor already applied to point sizes, leaving only the
    /// layout's extra scale. At D=1, K=1.3 and Boost=1, F(15) is 19.5 pt.
    /// </summary>
    public static Font F(float size,bool bold=false){return new Font("맑은 고딕",size*K/D*Boost,bold?FontStyle.Bold:FontStyle.Regular);}
    /// <summary>
    /// Builds a new Icon on each read; any failure falls back to the stock application icon.
    /// </summary>
    public static Icon AppIcon{get{try{return Icon.ExtractAssociatedIcon(Application.ExecutablePath);}catch{return SystemIcons.Application;}}}
    public static Button Big(string text){var b=new Button{Text=text,Font=F(15,true),ForeColor=Color.White,BackColor=Red,FlatStyle=FlatStyle.Flat,Cursor=Cursors.Hand};b.FlatAppearance.BorderSize=0;return b;}
    public static Button Small(string text){var b=new Button{Text=text,Font=F(11,true),ForeColor=Ink,BackColor=Paper,FlatStyle=FlatStyle.Flat,Cursor=Cursors.Hand};b.FlatAppearance.BorderColor=Line;return b;}

  /// <summary>확인(한 버튼) 창</summary>
    public static void Notice(IWin32Window owner,string title,string text){
      using(var f=new Form{Text="Fax Tree",FormBorderStyle=FormBorderStyle.FixedDialog,StartPosition=FormStartPosition.CenterParent,MinimizeBox=false,MaximizeBox=false,BackColor=Paper,ClientSize=new Size(S(560),S(360))}){
        var head=new Panel{BackColor=Red,Location=new Point(0,0),Size=new Size(f.ClientSize.Width,S(70))};
        // The title is drawn on each paint, with a font created and disposed inside the handler.
        head.Paint+=(s,e)=>{using(var hf=F(16,true))TextRenderer.DrawText(e.Graphics,title,hf,new Rectangle(S(22),0,head.Width-S(30),head.Height),Color.White,TextFormatFlags.VerticalCenter);};
        f.Controls.Add(head);
        f.Controls.Add(new Label{Text=text,Font=F(12,true),ForeColor=Ink,BackColor=Paper,Location=new Point(S(24),S(88)),Size=new Size(S(512),S(190))});
        // No CancelButton is set, so Esc does not close this dialog; Enter or the button does.
        var ok=Big("확인");ok.BackColor=Skin.Orange; // 주황이라 글씨 흰색(=ForeColor) 고정
        ok.DialogResult=DialogResult.OK;ok.Location=new Point(S(24),S(286));ok.Size=new Size(S(512),S(56));
        f.Controls.Add(ok);f.AcceptButton=ok;f.ShowDialog(owner);}}
    /// <summary>확인/취소 창</summary>
    public static bool Confirm(IWin32Window owner,string title,string text,string yes,string no){
      using(var f=new Form{Text="Fax Tree",FormBorderStyle=FormBorderStyle.FixedDialog,StartPosition=FormStartPosition.CenterParent,MinimizeBox=false,MaximizeBox=false,BackColor=Paper,ClientSize=new Size(S(560),S(360))}){
        var head=new Panel{BackColor=Red,Location=new Point(0,0),Size=new Size(f.ClientSize.Width,S(70))};
        head.Paint+=(s,e)=>{using(var hf=F(16,true))TextRenderer.DrawText(e.Graphics,title,hf,new Rectangle(S(22),0,head.Width-S(30),head.Height),Color.White,TextFormatFlags.VerticalCenter);};
        f.Controls.Add(head);
        f.Controls.Add(new Label{Text=text,Font=F(12,true),ForeColor=Ink,BackColor=Paper,Location=new Point(S(24),S(88)),Size=new Size(S(512),S(190))});
        var ok=Big(yes);ok.BackColor=Skin.Orange;ok.DialogResult=DialogResult.OK;ok.Location=new Point(S(24),S(286));ok.Size=new Size(S(330),S(56));
        var cancel=Small(no);cancel.DialogResult=DialogResult.Cancel;cancel.Location=new Point(S(366),S(286));cancel.Size=new Size(S(170),S(56));
        f.Controls.Add(ok);f.Controls.Add(cancel);f.AcceptButton=ok;f.CancelButton=cancel;
        // Closing with the title-bar X gives Cancel, so only the yes button returns true.
        return f.ShowDialog(owner)==DialogResult.OK;}}
    /// <summary>복사기 IP 주소 넣기 창</summary>
    public static string AskIp(IWin32Window owner){
      using(var f=new Form{Text="복사기 IP 직접 넣기",FormBorderStyle=FormBorderStyle.FixedDialog,StartPosition=FormStartPosition.CenterParent,MinimizeBox=false,MaximizeBox=false,BackColor=Paper,ClientSize=new Size(S(520),S(230))}){
        f.Controls.Add(new Label{Text="복사기 IP 주소를 넣어 주세요.\n(복사기 화면의 네트워크 설정에 있어요. 예: 192.168.0.200)",Font=F(12,true),ForeColor=Ink,Location=new Point(S(20),S(16)),Size=new Size(S(480),S(60))});
        var tb=new TextBox{Font=F(15,true),Location=new Point(S(20),S(84)),Size=new Size(S(480),S(38)),BackColor=Soft,BorderStyle=BorderStyle.FixedSingle};
        var ok=Big("추가");ok.BackColor=Skin.Orange;ok.DialogResult=DialogResult.OK;ok.Location=new Point(S(20),S(146));ok.Size=new Size(S(320),S(60));
        var cancel=Small("취소");cancel.DialogResult=DialogResult.Cancel;cancel.Location=new Point(S(350),S(146));cancel.Size=new Size(S(150),S(60));
        f.Controls.AddRange(new Control[]{tb,ok,cancel});f.AcceptButton=ok;f.CancelButton=cancel;
        // Returns the trimmed text on OK, which can be an empty string, and null on cancel or
        // close.
        return f.ShowDialog(owner)==DialogResult.OK?tb.Text.Trim():null;}}
    /// <summary>복사기 관리자 로그인 창. pwOnly=true면 아이디칸은 숨기고 비밀번호만 물음.</summary>
    public static bool AskLogin(IWin32Window owner,string what,ref string user,out string pw,bool pwOnly=false){
      // Assigned first because an out parameter must be set on every path, including the early
      // return when the dialog is cancelled.
      pw=null;
      using(var f=new Form{Text=pwOnly?"복사기 관리자 비밀번호":"복사기 관리자 로그인",FormBorderStyle=FormBorderStyle.FixedDialog,StartPosition=FormStartPosition.CenterParent,MinimizeBox=false,MaximizeBox=false,BackColor=Paper,ClientSize=new Size(S(520),S(300))}){
        // In pwOnly mode the prompt area is taller (84 vs 56) because the user row is hidden and
        // the password row moves up into its space.
        f.Controls.Add(new Label{Text=pwOnly?what:what+"\n팩스함을 열려면 복사기 관리자 아이디·비밀번호가 필요해요.",Font=F(11,false),ForeColor=Ink,Location=new Point(S(20),S(16)),Size=new Size(S(480),S(pwOnly?84:56))});
        var tbU=new TextBox{Text=user,Font=F(13),Location=new Point(S(110),S(78)),Size=new Size(S(390),S(34)),BackColor=Soft,BorderStyle=BorderStyle.FixedSingle,Visible=!pwOnly};
        if(!pwOnly)f.Controls.Add(new Label{Text="아이디",Font=F(10.5f),ForeColor=Sub,Location=new Point(S(20),S(82)),AutoSize=true});
        f.Controls.Add(new Label{Text="비밀번호",Font=F(10.5f),ForeColor=Sub,Location=new Point(S(20),S(pwOnly?122:136)),AutoSize=true});
        var tbP=new TextBox{Font=F(13),UseSystemPasswordChar=true,Location=new Point(S(110),S(pwOnly?118:132)),Size=new Size(S(390),S(34)),BackColor=Soft,BorderStyle=BorderStyle.FixedSingle};
        var ok=Big("확인");ok.DialogResult=DialogResult.OK;ok.Location=new Point(S(20),S(208));ok.Size=new Size(S(300),S(60));
        var cancel=Small("이 복사기 건너뛰기");cancel.DialogResult=DialogResult.Cancel;cancel.Location=new Point(S(330),S(208));cancel.Size=new Size(S(170),S(60));
        // Focuses the password box on show, so typing goes there even when the user box is
        // prefilled.
        f.Controls.AddRange(new Control[]{tbU,tbP,ok,cancel});f.AcceptButton=ok;f.CancelButton=cancel;f.Shown+=(s,e)=>tbP.Focus();
        // Cancel means skip this copier; user keeps its old value and pw stays null.
        if(f.ShowDialog(owner)!=DialogResult.OK)return false;
        // The user name is trimmed but the password is kept exactly as typed.
        user=tbU.Text.Trim();pw=tbP.Text;return true;}}
  }
}
