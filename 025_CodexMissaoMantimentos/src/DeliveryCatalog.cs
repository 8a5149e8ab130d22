/*
 * Lists the fixed delivery missions as read-only DeliverySpec entries keyed by mission string,
 * along with the character uids involved. Callers fetch a spec by key through Get, which throws on
 * an unknown key. They use it to test whether an NPC takes part and to make a new QuestState with
 * the right reward quantity. Order in All matters: entry 0 is the Original mission and entries 1
 * and 2 are saved as extras.
 */
namespace CodexMissaoMantimentos { using System; using System.Collections.Generic;
 internal sealed class DeliverySpec {
  internal readonly string Key,Title,GiverUid,ReceiverUid,GiverName,ReceiverName;
  internal readonly string ItemName,RewardName,Offer,Thanks;
  internal readonly int ItemId,RewardItemId;
  /// <summary>
  /// A RewardItemId of 0 gives 20, as in the Original entry, and any item reward gives 1.
  /// </summary>
  internal int RewardQuantity { get { return RewardItemId==0?20:1; } }
  internal DeliverySpec(string key,string title,string giver,string receiver,
   string giverName,string receiverName,int itemId,string itemName,
   int rewardItemId,string rewardName,string offer,string thanks) {
   Key=key; Title=title; GiverUid=giver; ReceiverUid=receiver;
   GiverName=giverName; ReceiverName=receiverName; ItemId=itemId;
   ItemName=itemName; RewardItemId=rewardItemId; RewardName=rewardName;
   Offer=offer; Thanks=thanks;
  }
  /// <summary>
  /// True for both the giver and the receiver uid.
  /// </summary>
  internal bool Includes(string uid) {
   return uid==GiverUid||uid==ReceiverUid;
  }
  /// <summary>
  /// Defaults are NotStarted with PendingBefore -1, and the reward quantity is taken from this
  /// spec.
  /// </summary>
  internal QuestState NewState(DeliveryStage stage=DeliveryStage.NotStarted,
   int pendingBefore=-1) {
   return new QuestState(stage,pendingBefore,RewardQuantity);
  }
 }
 internal static class DeliveryCatalog {
  internal const string Original="mantimentos_tomas_v1";
  internal const string Solar="centelha_sol_v1";
  internal const string Medical="socorro_arena_v1";
  internal const string Brena="codex.character.aldeia.brena";
  internal const string Ivo="codex.character.aldeia.ivo";
  internal const string Rui="codex.character.aldeia.rui";
  internal const string Kael="codex.character.arena.kael.sol";
  internal const string Nara="codex.character.arena.nara.medica";
  /// <summary>
  /// Linear search by exact key. An unknown key throws ArgumentException rather than returning
  /// null.
  /// </summary>
  internal static DeliverySpec Get(string key) {
   var match=Array.Find(All,delegate(DeliverySpec spec){return spec.Key==key;});
   if (match==null) { throw new ArgumentException("Missao desconhecida: "+key); }
   return match;
  }
  /// <summary>
  /// The Original entry has no reward item and null Offer and Thanks. DeliverySave depends on this
  /// order and on exactly two entries after it.
  /// </summary>
  internal static readonly DeliverySpec[] All = {
   new DeliverySpec(Original,"Mantimentos para Tomas",
    "codex.character.aldeia.alma","codex.character.aldeia.tomas","Alma","Tomas",
    4100550,"racao de viagem",0,"20 pratas",null,null),
   new DeliverySpec(Solar,"Uma centelha para o sol","codex.character.aldeia.tomas",
    Kael,"Tomas","Kael, Artifice do Sol",6400130,"pedra de mana",
    3100200,"Armadura Kintsugi Branca (Legacy)",
    "Kael estuda o sol artificial da arena. Separei uma pedra de mana para ele comparar com o nucleo. Pode leva-la? Ele espera do lado de fora da entrada da arena, a oeste do portao.",
    "A pedra chegou intacta. O sol ilumina a arena, mas nao domina o Colosso da Fornalha. Guarde esta armadura dos antigos artifices; voce fez sua parte sem entrar no combate."),
   new DeliverySpec(Medical,"Socorro antes da fornalha",Brena,Nara,"Brena","Nara, Medica da Arena",
    4400010,"bandagem",3100190,"Armadura Mestre Kazite (Legacy)",
    "Nara cuida de quem volta ferido da arena. Preparei uma bandagem para ela. Pode levar? Ela esta fora da entrada da arena, a leste do portao. Nao precisa enfrentar ninguem.",
    "Obrigada. As torretas e o Colosso nao distinguem coragem de imprudencia. Esta armadura foi deixada por um antigo guarda Kazite; use-a para voltar inteiro.")
  };
 }
}
