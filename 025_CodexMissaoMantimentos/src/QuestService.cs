/*
 * Runs small delivery quests: a giver hands the player one item, and a receiver takes it back and
 * pays a reward, with a stage kept per mission in QuestMemory. Run is the dialogue entry point: it
 * first confirms pending steps with Poll, then either describes the stage or performs one step
 * through QuestState.Accept or Deliver against the real inventory through NativeInventory. Each
 * inventory change is first recorded as a pending stage with a before-count. The stage advances
 * only once a count shows the change happened, so a late or interrupted step is confirmed later
 * rather than repeated.
 */
using System;
using NodeCanvas.DialogueTrees;
using SideLoader;

namespace CodexMissaoMantimentos
{
    internal static class QuestService
    {
        internal const string Alma = "codex.character.aldeia.alma";
        internal const string Tomas = "codex.character.aldeia.tomas";

        /// <summary>
        /// giver chooses Accept over Deliver, and act false only describes the stage. A player who
        /// is not the local, living, initialized character with an inventory gets a retry message
        /// and no state is read.
        /// </summary>
        internal static string Run(Character player, bool giver, bool act, string mission = "mantimentos_tomas_v1")
        {
            if (player == null || !player.IsLocalPlayer || !player.IsPhotonPlayerLocal || !player.Alive || !player.Initialized || player.Inventory == null)
                return "Nao consegui identificar quem esta conversando. Tente falar comigo novamente.";
            // These are declared outside try so the finally can see them: whenever the mission's
            // stage ends up different from its starting value, memory is marked Dirty, even after
            // an early return or an exception.
            QuestMemory memory = null; QuestState state = null; var old = DeliveryStage.NotStarted;
            try
            {
                var spec = DeliveryCatalog.Get(mission);
                memory = QuestMemory.Get(player);
                state = memory.GetState(mission);
                old = state.Stage;
                // Confirms any pending step of every mission before this one is described or acted
                // on.
                Poll(player, memory);
                if (!act)
                    return mission == "mantimentos_tomas_v1" ? Describe(state.Stage, giver) : DescribeExtra(spec, state.Stage, giver);
                // Only one mission may be mid-step at a time: acting is refused while any other
                // mission still waits for an inventory change to be confirmed.
                foreach (var other in DeliveryCatalog.All)
                    if (other.Key != mission && QuestState.IsPending(memory.GetState(other.Key).Stage))
                        return "Estou conferindo outra entrega. Aguarde um instante e fale comigo novamente.";
                // Prefabs are checked before any mutation; a RewardItemId of 0 means the reward is
                // silver, so only a nonzero reward id needs a prefab.
                if (ResourcesPrefabManager.Instance == null || ResourcesPrefabManager.Instance.GetItemPrefab(spec.ItemId) == null ||
                    (spec.RewardItemId != 0 && ResourcesPrefabManager.Instance.GetItemPrefab(spec.RewardItemId) == null))
                {
                    Plugin.Log?.LogWarning("[Mantimentos] PREFAB AUSENTE mission=" + mission + ";item=" + spec.ItemId + ";reward=" + spec.RewardItemId + ";nenhuma mutacao enviada");
                    return "Os mantimentos ainda nao ficaram prontos. Volte em um instante.";
                }
                var inventory = new NativeInventory(player, spec);
                // Talking to the giver hands over the item; talking to the receiver takes it and
                // pays.
                var result = giver ? state.Accept(inventory) : state.Deliver(inventory);
                Plugin.Log?.LogMessage("[Mantimentos] uid=" + player.UID + ";mission=" + mission + ";npc=" + (giver ? spec.GiverName : spec.ReceiverName) + ";result=" + result + ";stage=" + state.Stage);
                return mission == "mantimentos_tomas_v1" ? Message(result) : ExtraMessage(spec, result);
            }
            catch (Exception exception)
            {
                // An exception never resets the stage; a pending stage stays recorded and a later
                // Poll can confirm it.
                Plugin.Log?.LogError("[Mantimentos] Interacao suspensa,progresso nao reiniciado: " + exception);
                return "Nao consegui conferir sua entrega com seguranca. Seu progresso nao foi reiniciado; tente falar comigo novamente.";
            }
            finally { if (memory != null && state != null && state.Stage != old) memory.Dirty = true; }
        }

        /// <summary>
        /// Pending stages are checked first, so PaymentPending reports that payment is being
        /// confirmed even though the ration has already been taken.
        /// </summary>
        internal static string Describe(DeliveryStage stage, bool giver)
        {
            if (QuestState.IsPending(stage))
                return stage == DeliveryStage.PaymentPending
                    ? "Ja recebi os mantimentos e solicitei suas 20 pratas. Estou confirmando o pagamento; nao precisa trazer outra racao."
                    : "Estou conferindo os mantimentos na bolsa. Aguarde um instante e fale comigo novamente; nao vou cobrar nem entregar outra racao.";
            if (stage == DeliveryStage.Completed)
                return giver ? "Tomas recebeu os mantimentos. Obrigada por ajudar nossa aldeia!" : "A entrega ja foi concluida e suas 20 pratas ja foram pagas. Obrigado!";
            if (stage == DeliveryStage.RewardDue)
                return giver ? "A entrega esta feita. Fale com Tomas para receber suas 20 pratas." : "Ja recebi sua racao. Ainda devo 20 pratas; escolha receber a recompensa.";
            if (stage == DeliveryStage.Accepted)
                return giver ? "Ja entreguei uma racao a voce. Leve uma racao de viagem para Tomas, o carpinteiro, aqui na aldeia." : "Alma avisou que voce traria uma racao de viagem. Entregue uma e eu lhe pagarei 20 pratas.";
            return giver ? "Tomas esta ocupado consertando as casas. Pode levar uma racao de viagem para ele? Eu dou os mantimentos e ele lhe paga 20 pratas."
                : "Alma esta separando meus mantimentos. Fale com ela primeiro para aceitar a entrega.";
        }

        /// <summary>
        /// Acts only after memory reports Loaded and only on missions in a pending stage; each
        /// stage change marks memory Dirty and is logged with its before and after stages.
        /// </summary>
        internal static void Poll(Character player, QuestMemory memory)
        {
            if (player == null || !player.IsLocalPlayer || !player.IsPhotonPlayerLocal ||
                !player.Initialized || player.Inventory == null || !memory.Loaded)
                return;
            foreach (var spec in DeliveryCatalog.All)
            {
                var state = memory.GetState(spec.Key);
                if (!QuestState.IsPending(state.Stage))
                    continue;
                var before = state.Stage;
                state.Reconcile(new NativeInventory(player, spec));
                if (before != state.Stage)
                {
                    memory.Dirty = true;
                    Plugin.Log?.LogMessage("[Mantimentos] CONFIRM uid=" + player.UID + ";mission=" + spec.Key +
                                           ";from=" + before + ";stage=" + state.Stage);
                }
            }
        }

        /// <summary>
        /// Here Completed is checked before the pending stages, and only the Accepted and
        /// NotStarted texts differ between giver and receiver.
        /// </summary>
        private static string DescribeExtra(DeliverySpec spec, DeliveryStage stage, bool giver)
        {
            if (stage == DeliveryStage.Completed)
                return "Esta entrega ja foi concluida. Sua recompensa, " + spec.RewardName + ", ja foi entregue.";
            if (QuestState.IsPending(stage))
                return "Estou confirmando o item na bolsa. Aguarde e fale comigo novamente; nao vou repetir o consumo nem a recompensa.";
            if (stage == DeliveryStage.RewardDue)
                return "Ja recebi o item. Escolha receber a recompensa: " + spec.RewardName + ". Nao precisa trazer outro.";
            if (stage == DeliveryStage.Accepted)
                return giver ? "Ja entreguei 1 " + spec.ItemName + ". Procure " + spec.ReceiverName + " fora da entrada da arena, ao lado do portal verde."
                    : "Voce aceitou a entrega com " + spec.GiverName + ". Traga 1 " + spec.ItemName + " na bolsa ou mochila. Recompensa: " + spec.RewardName + ".";
            return giver ? spec.Offer + " Recompensa: " + spec.RewardName + "."
                : "Fale com " + spec.GiverName + " em Vale Manso para aceitar a entrega de 1 " + spec.ItemName + ". Depois volte aqui. Recompensa: " + spec.RewardName + ".";
        }

        /// <summary>
        /// InventoryFailure and any other value fall to the default text, which tells the player
        /// the delivery was kept.
        /// </summary>
        private static string ExtraMessage(DeliverySpec spec, Outcome result)
        {
            switch (result)
            {
                case Outcome.Accepted: return "Aqui esta 1 " + spec.ItemName + ". Leve a " + spec.ReceiverName + ", ao lado de fora da entrada da arena. Recompensa: " + spec.RewardName + ".";
                case Outcome.AlreadyAccepted: return "Voce ja aceitou. Procure " + spec.ReceiverName + ";nao vou entregar outro item gratuito.";
                case Outcome.NotAccepted: return "Fale primeiro com " + spec.GiverName + " em Vale Manso e aceite esta entrega.";
                case Outcome.MissingRation: return "Traga 1 " + spec.ItemName + " na bolsa ou mochila. Sua missao continua aceita.";
                case Outcome.Completed: return spec.Thanks + " Recebeu: " + spec.RewardName + ". Entrega concluida.";
                case Outcome.AlreadyCompleted: return "Esta entrega ja foi concluida;voce ja recebeu " + spec.RewardName + ". Nao ha outra recompensa.";
                case Outcome.RewardPending: return "Recebi o item e solicitei " + spec.RewardName + ". Aguarde a confirmacao na bolsa;nao precisa entregar outro item.";
                case Outcome.Busy: return "Estou confirmando a entrega. Aguarde um instante e fale comigo novamente.";
                default: return "Nao consegui conferir o item. A entrega foi preservada.";
            }
        }

        private static string Message(Outcome result)
        {
            switch (result)
            {
                case Outcome.Accepted:
                    return "Aqui esta uma racao de viagem. Leve-a para Tomas, o carpinteiro, nesta aldeia. Ele lhe pagara 20 pratas.";
                case Outcome.AlreadyAccepted:
                    return "Voce ja aceitou esta entrega. Nao ha outra racao gratuita; procure Tomas para terminar.";
                case Outcome.NotAccepted:
                    return "Fale com Alma primeiro e aceite a entrega dos mantimentos.";
                case Outcome.MissingRation:
                    return "Voce precisa trazer uma racao de viagem na bolsa ou mochila. A entrega continua pendente.";
                case Outcome.Completed:
                    return "Recebi os mantimentos! Aqui estao suas 20 pratas. Entrega concluida; muito obrigado.";
                case Outcome.AlreadyCompleted:
                    return "Esta entrega ja foi concluida. A recompensa nao pode ser recebida novamente.";
                case Outcome.RewardPending:
                    return "Ja recebi sua racao e solicitei suas 20 pratas. Aguarde a confirmacao e fale comigo novamente; nao precisa trazer outra racao.";
                case Outcome.Busy:
                    return "Estou conferindo a entrega. Aguarde um instante.";
                default:
                    return "Nao consegui movimentar o item. Confira sua bolsa e fale comigo novamente.";
            }
        }

        /// <summary>
        /// Adapts the player's inventory to IDeliveryInventory for one spec; counts are read live
        /// on every access, so QuestState's snapshots are compared with the game's current values.
        /// </summary>
        private sealed class NativeInventory : IDeliveryInventory
        {
            private readonly Character _player;
            private readonly DeliverySpec _spec;
            internal NativeInventory(Character player, DeliverySpec spec) { _player = player; _spec = spec; }
            public int DeliveryItemCount { get { return _player.Inventory.ItemCount(_spec.ItemId); } }
            /// <summary>
            /// With a RewardItemId of 0 the reward is counted as contained silver; otherwise it is
            /// the count of that item.
            /// </summary>
            public int RewardCount { get { return _spec.RewardItemId == 0 ? _player.Inventory.ContainedSilver : _player.Inventory.ItemCount(_spec.RewardItemId); } }
            public void GiveItem() { ChangeRation(1); }
            public void RemoveRation() { ChangeRation(-1); }

            /// <summary>
            /// Logs the count before and right after the call; API exceptions are only logged,
            /// leaving the pending stage to be settled by a later count.
            /// </summary>
            private void ChangeRation(int delta)
            {
                var before = DeliveryItemCount;
                try
                {
                    if (delta > 0) _player.Inventory.ReceiveItemReward(_spec.ItemId, 1, false);
                    else _player.Inventory.RemoveItem(_spec.ItemId, 1);
                }
                catch (Exception exception) { Plugin.Log?.LogWarning("[Mantimentos] API de item/notificacao: " + exception); }
                Plugin.Log?.LogMessage("[Mantimentos] ITEM uid=" + _player.UID + ";mission=" + _spec.Key + ";item=" + _spec.ItemId + ";delta=" + delta + ";before=" + before + ";immediate=" + DeliveryItemCount + ";confirmation=next-update");
            }

            /// <summary>
            /// A silver reward pays QuestState.Reward, and an item reward gives one of
            /// RewardItemId; exceptions are only logged, as in ChangeRation.
            /// </summary>
            public void GiveReward()
            {
                var before = RewardCount;
                try
                {
                    if (_spec.RewardItemId == 0)
                        _player.Inventory.ReceiveMoneyReward(QuestState.Reward);
                    else
                        _player.Inventory.ReceiveItemReward(_spec.RewardItemId, 1, false);
                }
                catch (Exception exception) { Plugin.Log?.LogWarning("[Mantimentos] API de recompensa/notificacao: " + exception); }
                Plugin.Log?.LogMessage("[Mantimentos] REWARD uid=" + _player.UID + ";mission=" + _spec.Key + ";item=" + _spec.RewardItemId + ";before=" + before + ";immediate=" + RewardCount + ";confirmation=next-update");
            }
        }
    }

    /// <summary>
    /// State machine for one mission. The settled stages run NotStarted, Accepted, RewardDue,
    /// Completed, and each inventory change passes through a pending stage (RationPending,
    /// RemovalPending, PaymentPending). The pending stage keeps the relevant count from before the
    /// change in PendingBefore, which is -1 whenever the stage is not pending.
    /// </summary>
    internal sealed class QuestState
    {
        internal const int RationId = 4100550, Reward = 20;
        /// <summary>
        /// Set only while Accept or Deliver is mid-step; calls arriving then return Busy, and
        /// Reconcile does nothing.
        /// </summary>
        private bool _busy;
        private readonly int _rewardQuantity;
        internal DeliveryStage Stage { get; private set; }
        internal int PendingBefore { get; private set; }
        /// <summary>
        /// Restores a saved stage: a pending stage must come with a non-negative before-count, a
        /// non-pending stage discards it to -1, and the reward quantity must be positive.
        /// </summary>
        internal QuestState(DeliveryStage stage = DeliveryStage.NotStarted, int pendingBefore = -1, int rewardQuantity = Reward)
        {
            if (!Valid((int)stage)) throw new ArgumentOutOfRangeException("stage");
            if (IsPending(stage) && pendingBefore < 0) throw new ArgumentOutOfRangeException("pendingBefore");
            if (rewardQuantity <= 0) throw new ArgumentOutOfRangeException("rewardQuantity");
            _rewardQuantity = rewardQuantity;
            Stage = stage; PendingBefore = IsPending(stage) ? pendingBefore : -1;
        }
        /// <summary>
        /// The range 0 to 6 covers exactly the seven DeliveryStage values.
        /// </summary>
        internal static bool Valid(int stage) { return stage >= 0 && stage <= 6; }
        internal static bool IsPending(DeliveryStage stage)
        {
            return stage == DeliveryStage.RationPending || stage == DeliveryStage.RemovalPending || stage == DeliveryStage.PaymentPending;
        }
        /// <summary>
        /// Progress order, which differs from the enum numbering because the pending stages are
        /// numbered after Completed: RationPending (4) ranks 1, between NotStarted (0) and Accepted
        /// (2).
        /// </summary>
        internal static int Rank(DeliveryStage stage)
        {
            switch (stage)
            {
                case DeliveryStage.RationPending: return 1;
                case DeliveryStage.Accepted: return 2;
                case DeliveryStage.RemovalPending: return 3;
                case DeliveryStage.RewardDue: return 4;
                case DeliveryStage.PaymentPending: return 5;
                case DeliveryStage.Completed: return 6;
                default: return 0;
            }
        }
        /// <summary>
        /// Confirmation path used by Poll; it does nothing while a step is in progress.
        /// </summary>
        internal void Reconcile(IDeliveryInventory inventory)
        {
            if (_busy) return;
            Confirm(inventory);
        }
        /// <summary>
        /// Advances a pending stage only once the count has moved past its snapshot. Example: with
        /// 35 silver before payment and a reward of 20, the stage stays PaymentPending until silver
        /// reaches 55. The sum is computed in long so a snapshot near int.MaxValue cannot overflow.
        /// </summary>
        private void Confirm(IDeliveryInventory inventory)
        {
            if (Stage == DeliveryStage.RationPending && inventory.DeliveryItemCount > PendingBefore)
                Stage = DeliveryStage.Accepted;
            else if (Stage == DeliveryStage.RemovalPending && inventory.DeliveryItemCount < PendingBefore)
                Stage = DeliveryStage.RewardDue;
            else if (Stage == DeliveryStage.PaymentPending && inventory.RewardCount >= (long)PendingBefore + (long)_rewardQuantity)
                Stage = DeliveryStage.Completed;
            // Keeps PendingBefore at -1 outside pending stages.
            if (!IsPending(Stage)) PendingBefore = -1;
        }
        /// <summary>
        /// Records the pending stage and before-count ahead of the inventory call, so an exception
        /// or a late update leaves a stage that Confirm can finish later.
        /// </summary>
        private void Reserve(DeliveryStage stage, int before) { Stage = stage; PendingBefore = before; }
        /// <summary>
        /// Confirm runs first so an older pending stage settles before the decision, and only
        /// NotStarted goes on. It snapshots the item count, gives one item, and returns Accepted
        /// only if the count has already risen; otherwise it returns Busy and the stage stays
        /// RationPending. Example: 0 items, one given, count reads 1 &gt; 0, so Accepted.
        /// </summary>
        internal Outcome Accept(IDeliveryInventory inventory)
        {
            if (_busy) return Outcome.Busy;
            Confirm(inventory);
            if (Stage == DeliveryStage.Completed) return Outcome.AlreadyCompleted;
            if (IsPending(Stage)) return Outcome.Busy;
            if (Stage != DeliveryStage.NotStarted) return Outcome.AlreadyAccepted;
            _busy = true;
            try { Reserve(DeliveryStage.RationPending, inventory.DeliveryItemCount); inventory.GiveItem(); Confirm(inventory); return Stage == DeliveryStage.Accepted ? Outcome.Accepted : Outcome.Busy; }
            finally { _busy = false; }
        }
        /// <summary>
        /// From Accepted with at least one item, removes one and needs the count to drop before
        /// paying; from RewardDue it goes straight to payment. Payment snapshots the reward count
        /// and returns Completed if that count has already risen by the reward quantity, otherwise
        /// RewardPending.
        /// </summary>
        internal Outcome Deliver(IDeliveryInventory inventory)
        {
            if (_busy) return Outcome.Busy;
            Confirm(inventory);
            if (Stage == DeliveryStage.Completed) return Outcome.AlreadyCompleted;
            if (IsPending(Stage)) return Outcome.Busy;
            if (Stage == DeliveryStage.NotStarted) return Outcome.NotAccepted;
            _busy = true;
            try
            {
                if (Stage == DeliveryStage.Accepted)
                {
                    // With no item on hand the stage stays Accepted, so the player can come back
                    // with one.
                    if (inventory.DeliveryItemCount <= 0) return Outcome.MissingRation;
                    Reserve(DeliveryStage.RemovalPending, inventory.DeliveryItemCount); inventory.RemoveRation(); Confirm(inventory);
                    // Until the removal shows in the count, it returns Busy and pays nothing; a
                    // later Confirm moves the stage to RewardDue.
                    if (Stage == DeliveryStage.RemovalPending) return Outcome.Busy;
                }
                Reserve(DeliveryStage.PaymentPending, inventory.RewardCount); inventory.GiveReward(); Confirm(inventory);
                return Stage == DeliveryStage.Completed ? Outcome.Completed : Outcome.RewardPending;
            }
            finally { _busy = false; }
        }
    }

    /// <summary>
    /// QuestState.Valid checks these values as 0 to 6, and QuestState.Rank gives their progress
    /// order.
    /// </summary>
    public enum DeliveryStage { NotStarted, Accepted, RewardDue, Completed, RationPending, RemovalPending, PaymentPending }

    /// <summary>
    /// Everything QuestState needs from an inventory; the counts must reflect the current contents
    /// on every read, because confirmation compares them with earlier snapshots.
    /// </summary>
    internal interface IDeliveryInventory
    {
        int DeliveryItemCount { get; }
        int RewardCount { get; }
        void GiveItem();
        void RemoveRation();
        void GiveReward();
    }

    /// <summary>
    /// Busy covers both a step already in progress and an inventory change that has not been
    /// confirmed yet.
    /// </summary>
    internal enum Outcome { Accepted, AlreadyAccepted, NotAccepted, MissingRation, Completed, AlreadyCompleted, RewardPending, InventoryFailure, Busy }
}
