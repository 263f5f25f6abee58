using System;
using Il2CppScheduleOne.Dialogue;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.NPCs;

namespace SupplyRunLogic
{
    // The courier is bought once from the Fixer: while it is required and not yet bought, and this
    // game is the host, his dialogue offers a choice that takes UnlockPrice in cash.
    internal static class FixerUnlock
    {
        private static Fixer fixer;
        private static DialogueController.DialogueChoice choice;

        private static bool Offered => Config.RequireUnlock && !State.Data.Unlocked && Game.IsHost;

        internal static void Tick()
        {
            // A new scene brings a new Fixer, whose dialogue gets the choice again.
            if (fixer == null) { choice = null; fixer = UnityEngine.Object.FindObjectOfType<Fixer>(); }
            if (fixer == null || fixer.DialogueController == null) return;
            if (choice == null)
            {
                if (!Offered) return;
                choice = new DialogueController.DialogueChoice();
                choice.onChoosen.AddListener((UnityEngine.Events.UnityAction)new System.Action(Buy));
                fixer.DialogueController.AddDialogueChoice(choice, 10);
            }
            choice.ChoiceText = "Set up a " + Config.ServiceName + " service (" + MoneyManager.FormatAmount(Config.UnlockPrice, false, false) + ")";
            // Once bought, or when not required, the choice is not offered.
            choice.Enabled = Offered;
        }

        private static void Buy()
        {
            try
            {
                var money = Game.Money;
                if (!Offered || money == null) return;
                int price = Config.UnlockPrice;
                // With too little cash nothing changes.
                if (money.cashBalance < price)
                {
                    Core.Log.Msg("Courier: the Fixer wants " + MoneyManager.FormatAmount(price, false, false) + " in cash, you have "
                        + MoneyManager.FormatAmount(money.cashBalance, false, false) + ".");
                    return;
                }
                money.ChangeCashBalance(-price, true, false);
                State.Data.Unlocked = true;
                if (choice != null) choice.Enabled = false;
                Core.Log.Msg("Courier: the Fixer set up the " + Config.ServiceName + " service for " + MoneyManager.FormatAmount(price, false, false) + ".");
            }
            catch (Exception ex) { Core.Log.Warning("Courier: could not buy the service: " + ex.Message); }
        }

        // Drops the references, for when the scene that held them is gone.
        internal static void Forget()
        {
            fixer = null;
            choice = null;
        }

        internal static void Teardown()
        {
            if (fixer != null && choice != null && fixer.DialogueController != null) fixer.DialogueController.Choices.Remove(choice);
            Forget();
        }
    }
}
