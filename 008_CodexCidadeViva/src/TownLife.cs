/*
 * Keeps the fixed plan for four town residents and spawns one-off world items on ground found at
 * runtime. TownPlan holds the resident routes, wait times, movement limits and dialogue text, all
 * looked up by role index. WorldFinds checks one GroundedFind per lot in turn and generates its
 * item only when a living local player is close and high enough, after WorldGround finds a floor
 * under the lot. Each generated loose item gets a PlaceFind, which tries once a second to reseat
 * it on the floor until it has room or gains an owner. WorldGround caches the allowed ground
 * colliders and rescans them at most every 15 seconds when a sample misses.
 */
using SideLoader;
using UnityEngine;
using System.Collections.Generic;
using BepInEx;
using UnityEngine.SceneManagement;

namespace CodexCidadeViva
{
 internal static class TownPlan
 {
  /// <summary>
  /// WorldFinds adds RoomX and RoomZ to lot offsets for its first spawn guess, and WorldGround
  /// rejects floors at or above GroundY+45, which is 300.
  /// </summary>
  internal const float RoomX=1783f, RoomZ=1796.7f, GroundY=255f, ViewRange=140f, WalkSpeed=1.15f, TalkRange=3.8f;
  internal static bool AwakeNear(float distanceSquared,bool gameplay,bool talking)
  {
   // Uses a squared distance, so ViewRange is squared instead of taking a square root.
   return gameplay && !talking && distanceSquared<=ViewRange*ViewRange;
  }
  /// <summary>
  /// Night doubles the base wait, and later residents and stops wait longer: resident 2 at stop 1
  /// waits 12+6+4=22 seconds by day and 34 at night.
  /// </summary>
  internal static float WaitSeconds(int resident,int stop,bool night)
  {
   return (night?24:12)+resident*3+stop*4;
  }
  /// <summary>
  /// The modulo wraps the last stop back to 0, so with 3 stops stop 2 goes to 0. A count of 0
  /// returns 0 without taking a modulo by zero.
  /// </summary>
  internal static int NextStop(int stop,int count)
  {
   return count>0?(stop+1)%count:0;
  }
  /// <summary>
  /// Role 0 gets a fixed small box, role 3 must stay within 3 units of its route, and role 2 is
  /// kept out of a circle of radius 2.3 around (-21,30). Other roles use the box around their stops
  /// padded by 2, so role 1 gets x 49..56 and z 38..50.
  /// </summary>
  internal static bool PathPointAllowed(int role,float x,float z)
  {
   if(role==0) return x>=-44.4f && x<=-41.6f && z>=-5.6f && z<=-4.6f;
   if(role==3)
   {
    float [,] route=Residents[3].Stops;
    for(int i=1;i<route.GetLength(0);i++) if(RouteDistance(x,z,route[i-1,0],route[i-1,1],route[i,0],route[i,1])<=3d) return true;
    return false;
   }
   if(role==2 && (x+21f)*(x+21f)+(z-30f)*(z-30f)<=5.29f) return false;
   float [,] r=Residents[role].Stops;
   float mx=float.MaxValue,Mx=float.MinValue,mz=float.MaxValue,Mz=float.MinValue;
   for(int i=0;i<r.GetLength(0);i++){mx=Mathf.Min(mx,r[i,0]);Mx=Mathf.Max(Mx,r[i,0]);mz=Mathf.Min(mz,r[i,1]);Mz=Mathf.Max(Mz,r[i,1]);}
   return x>=mx-2f && x<=Mx+2f && z>=mz-2f && z<=Mz+2f;
  }
  /// <summary>
  /// Projects the point onto segment AB and clamps the fraction to 0..1 so the nearest point stays
  /// on the segment. For point (1,1) and segment (0,0)-(2,0), f=2/4=0.5 and the distance is 1.
  /// </summary>
  internal static double RouteDistance(float x,float z,float ax,float az,float bx,float bz)
  {
   double dx=bx-ax,dz=bz-az;
   double f=System.Math.Max(0d,System.Math.Min(1d,((x-ax)*dx+(z-az)*dz)/(dx*dx+dz*dz)));
   return System.Math.Sqrt(System.Math.Pow(x-ax-f*dx,2d)+System.Math.Pow(z-az-f*dz,2d));
  }
  /// <summary>
  /// Walks back and forth along the role 3 route. With 14 stops the last index is 13, so stop 13
  /// turns back to 12 and stop 0 turns forward to 1. The caller must keep direction between calls.
  /// </summary>
  internal static int CourierNext(int stop,ref int direction)
  {
   int last=Residents[3].Stops.GetLength(0)-1;
   if(stop==last) direction=-1;
   if(stop==0) direction=1;
   return stop+direction;
  }
  /// <summary>
  /// Roles 3, 0 and 1 have their own lines, and any other role gets the role 2 text.
  /// </summary>
  internal static string Greeting(int role,bool night)
  {
   if(role==3) return night?"Líder, ainda faço a última ronda entre as muralhas e Vale Manso. As provisões não chegam sozinhas.":"Bom dia, líder. Levo notícias da cidade até Vale Manso e volto pelo mesmo caminho. Um passo de cada vez, sem atalhos.";
   if(role==0) return night?"Boa noite, líder. Estou conferindo o estoque antes de fechar a banca. A cidade dorme, mas o abastecimento não.":"Bem-vindo, líder. O mercado já recebeu as provisões de Vale Manso. Ninguém atravessa o gelo de estômago vazio.";
   if(role==1) return night?"Líder, a passagem está sob vigia. Lá fora o frio esconde os passos; aqui dentro contamos todos os que voltam.":"Passagem livre, líder. O caminho de gelo fica a leste. Quem cruza esta cerca leva o nome da cidade consigo.";
   return night?"Líder... à noite a cidade parece escutar. A luz distante da arena não é uma estrela: é a obra que nós erguemos.":"Bom ver você na praça, líder. Dorian cuida dos relatórios; eu cuido de lembrar por que construímos estas muralhas.";
  }
  /// <summary>
  /// For role 3, any topic other than 0 or 1 gets its third line. For the other roles topic 3 is
  /// shared, and unknown topics fall through to each role's third line.
  /// </summary>
  internal static string Answer(int role,int topic,bool night)
  {
   if(role==3) return topic==1?"Visito a entrada da fazenda, descanso um pouco e retorno às muralhas. Se você precisar falar, faço uma pausa.":topic==0?"Saio pela passagem do gelo, contorno a cerca pelo norte e cruzo a abertura oeste do cânion. Vale Manso fica logo adiante.":"Uma estrada conhecida ainda pode trazer notícias novas. Nossa cidade precisa desses laços tanto quanto das muralhas.";
   if(topic==3) return "As muralhas guardam nossos corpos. Uns aos outros, guardamos o que vale a pena proteger.";
   if(role==0) return topic==1?(night?"Estou contando sacos e fechando as contas. Amanhã volto a conferir a chegada de provisões.":"Confiro as provisões, ouço os viajantes e volto à banca. Sempre há alguém com fome, ou uma boa história para contar."):topic==0?"A praça fica ao norte da sede. A banca é nosso ponto de encontro e abastecimento; as casas do lado de fora ainda dependem das caravanas de Vale Manso.":"O sol artificial nos deu coragem, não comida. Uma cidade precisa de engenheiros... e de alguém que se lembre do jantar.";
   if(role==1) return topic==1?(night?"Vigio a passagem e os cantos da cerca. Com pouca luz, prefiro passos curtos e olhos atentos.":"Inspeciono o caminho de gelo. Se o vento trouxer um viajante de volta, ele encontrará esta passagem aberta."):topic==0?"A sede é a casa do portal azul. A praça e o mercado ficam à esquerda dela. Dorian espera ao norte para falar com você.":"Kael e Nara trabalham perto da Fornalha. O sol artificial ilumina a arena sem descanso; a ameaça é o Colosso, não nossa luz.";
   return topic==1?"Caminho pela praça, observo as muralhas e paro para ouvir quem chega. Até uma cidade de pedra precisa de memória.":topic==0?"A sede acolhe quem chega pelo portal. O mercado sustenta a cidade, a praça reúne suas histórias e a passagem nos liga ao gelo. Você lidera todos esses caminhos.":"Antes das muralhas, carregávamos brasas nas mãos para achar o caminho. Hoje temos portais e até um sol feito por gente... mas ainda acendemos uma pequena luz por quem volta.";
  }
  /// <summary>
  /// The array index is the role number used by PathPointAllowed and CourierNext. Each stop row is
  /// an x,z pair relative to the room.
  /// </summary>
  internal static readonly ResidentPlan[] Residents=new ResidentPlan[]{
   new ResidentPlan("nessa","Nessa, Intendente do Mercado",new float[,]{{-43f,-5.1f},{-44f,-5.1f},{-42f,-5.1f}},3100080,3100082,true),
   new ResidentPlan("ruan","Ruan, Vigia da Passagem",new float[,]{{51f,40f},{54f,43f},{54f,48f}},3100150,3100152,false),
   new ResidentPlan("dalia","Dalia, Guardiã das Memórias",new float[,]{{-18f,32f},{-15f,38f},{-13f,44f}},3100080,3100082,true),
   new ResidentPlan("caio","Caio, Mensageiro de Vale Manso",new float[,]{{45f,43f},{66f,43f},{68f,66f},{-75f,66f},{-165f,66f},{-198f,43f},{-218f,43f},{-248f,43f},{-280f,45f},{-340f,45f},{-390f,45f},{-405f,49.5f},{-432f,49.5f},{-440f,45f}},3100080,3100082,false)
  };
 }
 public sealed class GroundedFind : SL_ItemSpawn
 {
  /// <summary>
  /// WorldFinds sets Attempted before generation, so a lot whose generation failed or was skipped
  /// is not tried again until Reset.
  /// </summary>
  internal FindLot Lot; internal bool Attempted;
  internal Item Generate(){return GenerateItem();}
  protected override void ApplyToItem(Item item)
  {
   // Items that already have an owner or sit in a container are left where they are, so only loose
   // world items get placed.
   if(item==null || !string.IsNullOrEmpty(item.MostRecentOwnerUID) || item.IsInContainer) return;
   Vector3 guess=Plugin.World(Lot.X,Lot.Z); guess.y=280f; Vector3 floor; Collider support;
   // Starts from height 280 over the lot and lifts the item 0.16 above any sampled floor, falling
   // back to the raw guess if no floor is found.
   SpawnPosition=WorldGround.Try(guess,out floor,out support)?floor+Vector3.up*0.16f:guess;
   base.ApplyToItem(item);
   (item.GetComponent<PlaceFind>() ?? item.gameObject.AddComponent<PlaceFind>()).Setup(item,Lot);
  }
 }
 internal sealed class PlaceFind:MonoBehaviour
 {
  Item item; FindLot lot; float next;
  internal void Setup(Item item,FindLot lot){this.item=item;this.lot=lot;next=0f;}
  void Update()
  {
   if(item==null){Destroy(this);return;}
   // The component removes itself once the item is picked up or stored, so it never moves a held
   // item.
   if(!string.IsNullOrEmpty(item.MostRecentOwnerUID) || item.IsInContainer){Destroy(this);return;}
   // Unscaled time limits the retries to once a second even when game time is scaled or paused.
   if(Plugin.Instance==null || !Plugin.Instance.Gameplay || Time.unscaledTime<next) return;
   next=Time.unscaledTime+1f;
   Vector3 p; Collider support;
   if(!WorldGround.Try(Plugin.World(lot.X,lot.Z),out p,out support)) return;
   // Checks a capsule of radius 0.42 from 0.75 to 1.7 above the floor. Any environment collider
   // other than the floor and the item's own colliders blocks the reseat until the next second.
   foreach(Collider c in Physics.OverlapCapsule(p+Vector3.up*0.75f,p+Vector3.up*1.7f,0.42f,Global.GeneralEnvironmentMask,QueryTriggerInteraction.Ignore))
    if(c!=null && c!=support && c.GetComponentInParent<Item>()!=item) return;
   // Uses the same rotation as the spawn template, (0,35,90).
   item.ChangeParent(null,p+Vector3.up*0.16f,Quaternion.Euler(0f,35f,90f));
   item.ResetTargetMove(); item.SetForceSyncPos();
   Plugin.Instance.Log("ACHADO APOIADO "+lot.Key+";item="+lot.ItemId+";uid="+item.UID+";piso="+support.name+";coletável/salvável nativo.");
   Destroy(this);
  }
 }
 internal sealed class WorldFinds
 {
  /// <summary>
  /// One source is made per lot, at height 280 until Tick puts the sampled floor in its place.
  /// </summary>
  readonly GroundedFind[] sources=System.Array.ConvertAll(FindsPlan.Lots,lot=>new GroundedFind
  {
   Lot=lot,IdentifierName=lot.Key,ItemID=lot.ItemId,Quantity=1,SceneToSpawnIn="",
   SpawnPosition=new Vector3(TownPlan.RoomX+lot.X,280f,TownPlan.RoomZ+lot.Z),
   SpawnRotation=new Vector3(0f,35f,90f),ForceNonPickable=false
  });
  List<Character> players=new List<Character>();
  int slot; float next;
  internal void Prepare(){foreach(GroundedFind g in sources)g.ApplyTemplate();}
  /// <summary>
  /// Reset clears every Attempted flag and the timer, so each lot can be tried again.
  /// </summary>
  internal void Reset(){foreach(GroundedFind g in sources)g.Attempted=false;next=0f;}
  internal void Tick()
  {
   // Clients that are not the master skip generation. The 0.4 second timer means that with N lots
   // each one is checked every 0.4*N seconds.
   if(Time.unscaledTime<next || PhotonNetwork.isNonMasterClientInRoom || ItemManager.Instance==null || ResourcesPrefabManager.Instance==null) return;
   next=Time.unscaledTime+0.4f; GroundedFind g=sources[slot]; slot=(slot+1)%sources.Length;
   if(g.Attempted)return; Vector3 p=Plugin.World(g.Lot.X,g.Lot.Z); players.Clear();
   CharacterManager.Instance.FindCharactersInRange(p,120f,ref players); bool near=false;
   // Only a living local player above height 220 within 120 units counts as near.
   foreach(Character c in players) if(c!=null && c.IsLocalPlayer && c.Alive && c.transform.position.y>220f)near=true;
   if(!near)return;
   if(ResourcesPrefabManager.Instance.GetItemPrefab(g.ItemID)==null||!WorldGround.Try(p,out Vector3 floor,out Collider support)||!Plugin.ClearBody(floor,support,null))return;
   // The flag is set before Generate, so an exception is logged once and the lot is not retried.
   g.SpawnPosition=floor+Vector3.up*0.16f;g.Attempted=true;
   try{Item created=g.Generate();Plugin.Instance.Log(created==null?"ACHADO JA REGISTRADO "+g.Lot.Key+";sem criar segunda copia.":"ACHADO CRIADO "+g.Lot.Name+";item="+g.ItemID+";UID="+created.UID);}
   catch(System.Exception e){Plugin.Instance.Log("ACHADO FALHOU "+g.Lot.Key+";sem repetir geracao:"+e);}
  }
 }
 internal static class WorldGround
 {
  static GameObject root; static Collider[] surfaces; static Bounds[] bounds; static float nextRefresh;
  internal static bool Allowed(string name)
  {
   return name=="Piso_Principal_Colisor" || name=="Campo_Branco_Cidade" || name=="Neve_Pe_Canion" ||
    name=="Passagem_Oeste_Canion" || name=="Neve_Exterior_Canion" || name=="CampoMecanico_Arena_Piso" ||
    name=="Pantano_Passarela" || name.StartsWith("Campo_Oeste_Setor_",System.StringComparison.Ordinal);
  }
  internal static bool Try(Vector3 guess,out Vector3 floor,out Collider support)
  {
   floor=guess;support=null;
   // The root is looked up by name, and the cache is cleared when it is found again. Without the
   // root no floor is reported.
   if(root==null){root=GameObject.Find("Codex_Complexo_Negro_Teste");surfaces=null;if(root==null)return false;}
   if(surfaces==null)Refresh();
   if(Sample(guess,out floor,out support))return true;
   // A miss rescans only after the 15 second window, so repeated misses do not rescan every call.
   if(Time.unscaledTime>=nextRefresh){Refresh();return Sample(guess,out floor,out support);}
   return false;
  }
  static void Refresh()
  {
   nextRefresh=Time.unscaledTime+15f;
   // Inactive children are included, and triggers and colliders with other names are dropped.
   surfaces=System.Array.FindAll(root.GetComponentsInChildren<Collider>(true),c=>c!=null && !c.isTrigger && Allowed(c.name));
   bounds=new Bounds[surfaces.Length];
   // Bounds are cached at refresh, so a collider that moves is judged by its old bounds until the
   // next rescan.
   for(int i=0;i<surfaces.Length;i++)bounds[i]=surfaces[i].bounds;
  }
  static bool Sample(Vector3 guess,out Vector3 floor,out Collider support)
  {
   // Starting best at 220 ignores hits at or below 220. The ray from 305 with length 85 also ends
   // there.
   floor=guess;support=null;float best=220f;
   Ray down=new Ray(new Vector3(guess.x,305f,guess.z),Vector3.down);
   for(int i=0;i<surfaces.Length;i++)
   {
    Collider c=surfaces[i]; if(c==null||!c.enabled||!c.gameObject.activeInHierarchy)continue;
    Bounds b=bounds[i];
    if(guess.x<b.min.x||guess.x>b.max.x||guess.z<b.min.z||guess.z>b.max.z)continue;
    // A normal.y above 0.7 keeps slopes under about 45 degrees. Among the hits left the highest
    // wins, so floors at 256 and 262 give 262.
    if(!c.Raycast(down,out RaycastHit hit,85f)||hit.normal.y<=0.7f||hit.point.y<=best||hit.point.y>=TownPlan.GroundY+45f)continue;
    best=hit.point.y;floor=hit.point;support=c;
   }
   return support!=null;
  }
 }
}
