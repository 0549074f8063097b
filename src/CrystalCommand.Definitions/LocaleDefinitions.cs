/*
 * Holds the HUD texts in English and Romanian as one key table, split into two LocaleDefinition
 * instances when the class is first used. Each table row gives a key, its English text and its
 * Romanian text. Column copies one language column into an ordinal dictionary keyed by the first
 * column, and En and Ro wrap those dictionaries with a shared, empty source-hash map. Callers read
 * a text through TryGet and fill the %s, %d and %f placeholders themselves; nothing here
 * substitutes or checks them.
 */
using System;
using System.Collections.Generic;

namespace CrystalCommand.Definitions
{
    /// <summary>The game's texts in one language, by key. Templates use %s, %d and %f placeholders.</summary>
    public sealed class LocaleDefinition
    {
        /// <summary>
        /// Both maps are stored as passed, with no copy and no null check. A null strings map
        /// therefore surfaces as a NullReferenceException on the first TryGet with a non-null key.
        /// </summary>
        public LocaleDefinition(IReadOnlyDictionary<string, string> strings, IReadOnlyDictionary<string, string> sourceHashes)
        {
            Strings = strings;
            SourceHashes = sourceHashes;
        }

        /// <summary>
        /// Key to text. For En and Ro the keys come from the table's first column and are compared
        /// ordinally, so case must match exactly.
        /// </summary>
        public IReadOnlyDictionary<string, string> Strings { get; }

        /// <summary>SHA-256 of each source file the texts were taken from, by repository path.</summary>
        public IReadOnlyDictionary<string, string> SourceHashes { get; }

        /// <summary>
        /// Returns false for a null key without consulting Strings, since dictionary lookups throw
        /// on a null key. A known key yields its template unfilled; for example, "requires" gives
        /// "Requires %s" in English.
        /// </summary>
        public bool TryGet(string key, out string value)
        {
            // Cleared first so the short-circuit path also assigns the out parameter.
            value = null;
            return key != null && Strings.TryGetValue(key, out value);
        }
    }

    /// <summary>The English and Romanian texts of the HUD.</summary>
    public static class LocaleDefinitions
    {
        // key, English, Romanian
        private static readonly string[,] Table =
        {
            { "victory", "VICTORY", "VICTORIE" },
            { "defeat", "DEFEAT", "ÎNFRÂNGERE" },
            { "draw", "DRAW", "EGALITATE" },
            { "winner", "Team %s wins", "Echipa %s câștigă" },
            { "playAgain", "Play again", "Joacă din nou" },
            { "waitingForHost", "Waiting for the host…", "Se așteaptă gazda…" },
            { "reason_base_destroyed", "Base destroyed", "Baza a fost distrusă" },
            { "reason_surrender", "A side surrendered", "O tabără a capitulat" },
            { "reason_time_up", "Time is up", "Timpul a expirat" },

            { "attackHint", "⚔ ATTACK", "⚔ ATACĂ" },
            { "captureHint", "🔧 CAPTURE", "🔧 CAPTUREAZĂ" },
            { "loadHint", "▲ LOAD", "▲ ÎMBARCĂ" },
            { "moveHint", "➤ MOVE", "➤ DEPLASARE" },

            { "build", "BUILD", "CONSTRUIEȘTE" },
            { "train", "TRAIN", "ANTRENEAZĂ" },
            { "queue", "QUEUE", "COADĂ" },
            { "unavailable", "Unavailable", "Indisponibil" },
            { "requires", "Requires %s", "Necesită %s" },
            { "lowPower", "LOW POWER", "ENERGIE SCĂZUTĂ" },
            { "sell", "Sell", "Vinde" },
            { "repair", "Repair", "Repară" },
            { "repairCost", "Repair %d", "Repară %d" },
            { "placeConfirm", "Place", "Plasează" },
            { "placeCancel", "Cancel", "Anulează" },
            { "radarOffline", "RADAR OFFLINE", "RADAR INACTIV" },

            { "sprintBtn", "SPRINT", "SPRINT" },
            { "turboBtn", "TURBO", "TURBO" },
            { "abilityActive", "ACTIVE %ds", "ACTIV %ds" },
            { "abilityCooldown", "COOLDOWN %ds", "REÎNCĂRCARE %ds" },
            { "passengers", "Passengers: %d/%d", "Pasageri: %d/%d" },
            { "derrickNeutral", "%s (neutral) · +%d credits/min · HP %d / %d", "%s (neutru) · +%d credite/min · HP %d / %d" },
            { "incomeLine", "Income: +%d credits/min", "Venit: +%d credite/min" },

            { "scoreTitle", "SCOREBOARD", "CLASAMENT" },
            { "scoreHeader", "PLAYER  TEAM  KILLS  LOSSES  CREDITS", "JUCĂTOR  ECHIPĂ  DISTRUSE  PIERDERI  CREDITE" },

            { "display", "Display", "Afișaj" },
            { "fullscreen", "Fullscreen", "Ecran complet" },
            { "exitFullscreen", "Exit fullscreen", "Ieși din ecran complet" },
            { "hub_leave_match", "Leave match", "Părăsește meciul" },

            { "profileTitle", "Commander profile", "Profilul comandantului" },
            { "profileClose", "Close", "Închide" },
            { "profileLevel", "Level %d", "Nivelul %d" },
            { "profileXp", "%d XP", "%d XP" },
            { "profileProgress", "%d / %d XP to the next level", "%d / %d XP până la nivelul următor" },
            { "profileMaxLevel", "Maximum level reached", "Nivel maxim atins" },
            { "profileAvailability_loading", "Loading profile…", "Se încarcă profilul…" },
            { "profileAvailability_unavailable", "Profile unavailable", "Profil indisponibil" },
            { "profilePersistence_pending", "Saving…", "Se salvează…" },
            { "profilePersistence_saved", "Progress saved on this device", "Progres salvat pe acest dispozitiv" },
            { "topRankUnavailable", "Top rank unavailable", "Clasament indisponibil" },

            { "baseUnderAttack", "Our base is under attack!", "Baza noastră este atacată!" },
            { "allyUnderAttack", "An ally is under attack!", "Un aliat este atacat!" },
            { "harvesterUnderAttack", "Our harvester is under attack!", "Recoltatorul nostru este atacat!" },

            { "refusal_not_commander", "Only the commander may do that", "Doar comandantul poate face asta" },
            { "refusal_insufficient_credits", "Not enough credits", "Credite insuficiente" },
            { "refusal_limit_reached", "Limit reached", "Limită atinsă" },
            { "refusal_invalid_definition", "That id is not valid", "Acest id nu este valid" },
            { "refusal_invalid_lane", "That lane is not valid", "Acest culoar nu este valid" },
            { "refusal_invalid_mode", "Not available in this mode", "Indisponibil în acest mod" },
            { "refusal_match_already_finished", "The match is already over", "Meciul s-a încheiat deja" },
            { "refusal_already_claimed", "Already claimed", "Deja revendicat" },
            { "refusal_upgrade_locked", "Upgrade locked", "Îmbunătățire blocată" },

            { "training_progress", "Step %d / 5", "Pasul %d / 5" },
            { "training_step1_title", "Move your units", "Mută-ți unitățile" },
            { "training_step1_desktop", "Drag a box around your riflemen with the left mouse button, then right-click the marked spot to move them.",
                "Trage un chenar în jurul pușcașilor cu butonul stâng al mouse-ului, apoi dă clic dreapta pe locul marcat pentru a-i muta." },
            { "training_step1_touch", "Drag across your riflemen to select them, then tap the marked spot to move them.",
                "Trage cu degetul peste pușcași pentru a-i selecta, apoi atinge locul marcat pentru a-i muta." },
            { "training_step2_title", "Take the outpost", "Cucerește avanpostul" },
            { "training_step2_desktop", "Lead your squad to the enemy outpost north of the base.",
                "Condu echipa la avanpostul inamic de la nord de bază." },
            { "training_step2_touch", "Select your squad and tap near the enemy outpost north of the base.",
                "Selectează echipa și atinge zona de lângă avanpostul inamic de la nord de bază." },
            { "training_step2_needAttack_desktop", "Right-click the outpost to attack it.", "Dă clic dreapta pe avanpost pentru a-l ataca." },
            { "training_step2_needAttack_touch", "Tap the outpost to attack it.", "Atinge avanpostul pentru a-l ataca." },
            { "training_step3_title", "Build a Barracks", "Construiește o Cazarmă" },
            { "training_step3_desktop", "Open the BUILD tab, click Barracks and place it next to your Construction Yard.",
                "Deschide fila CONSTRUIEȘTE, alege Cazarma și plaseaz-o lângă Șantierul de construcții." },
            { "training_step3_touch", "Open BUILD, tap Barracks, then tap Place next to your Construction Yard.",
                "Deschide CONSTRUIEȘTE, atinge Cazarma, apoi atinge Plasează lângă Șantierul de construcții." },
            { "training_step4_title", "Train infantry", "Antrenează infanterie" },
            { "training_step4_desktop", "Open the INF tab and click Rifleman twice. Watch the queue fill up.",
                "Deschide fila INF și dă clic de două ori pe Pușcaș. Urmărește cum se umple coada." },
            { "training_step4_touch", "Open INF and tap Rifleman twice.", "Deschide INF și atinge Pușcaș de două ori." },
            { "training_step5_title", "Destroy the enemy base", "Distruge baza inamică" },
            { "training_step5_desktop", "Gather your army and right-click the enemy Construction Yard.",
                "Adună-ți armata și dă clic dreapta pe Șantierul de construcții inamic." },
            { "training_step5_touch", "Select your army and tap the enemy Construction Yard.",
                "Selectează armata și atinge Șantierul de construcții inamic." },
            { "training_retrying", "Restarting the step…", "Se reia pasul…" },
            { "training_resetFailed", "The step could not be restarted. Try again.", "Pasul nu a putut fi reluat. Încearcă din nou." },
            { "training_menu_retry", "Retry step", "Reia pasul" },
            { "training_menu_restart", "Restart training", "Repornește antrenamentul" },
            { "training_menu_exit", "Exit training", "Ieși din antrenament" },
            { "training_confirm_yes", "Yes", "Da" },
            { "training_confirm_no", "No", "Nu" },
            { "training_confirm_restart", "Restart the training from step 1?", "Repornești antrenamentul de la pasul 1?" },
            { "training_confirm_exit", "Leave the training? This run's progress is lost.", "Părăsești antrenamentul? Progresul acestei runde se pierde." },
            { "training_final_title", "Training complete", "Antrenament încheiat" },
            { "training_final_body", "You moved, fought, built and trained. You are ready for a real match.",
                "Ai mutat trupe, ai luptat, ai construit și ai antrenat. Ești pregătit pentru un meci adevărat." },
            { "training_final_replay", "Play again", "Joacă din nou" },
            { "training_final_lobby", "Back to lobby", "Înapoi în lobby" },
        };

        /// <summary>
        /// One empty map shared by En and Ro, so every SourceHashes lookup on either of them finds
        /// nothing.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, string> NoSourceHashes = new Dictionary<string, string>();

        /// <summary>
        /// Static initializers run in textual order, so Table and NoSourceHashes are already filled
        /// when Column(1) runs. Moving this property above Table would make Column read a null
        /// array, and the type would fail to initialize.
        /// </summary>
        public static LocaleDefinition En { get; } = new LocaleDefinition(Column(1), NoSourceHashes);

        /// <summary>
        /// Column 2 holds the Romanian text of each row; for example, "winner" maps to "Echipa %s
        /// câștigă". Nothing pairs the placeholders of a row's two texts: both sides of
        /// "passengers" use %d/%d, and both sides of "derrickNeutral" use %s then three %d, which
        /// callers that fill them in order depend on.
        /// </summary>
        public static LocaleDefinition Ro { get; } = new LocaleDefinition(Column(2), NoSourceHashes);

        /// <summary>
        /// Builds a new dictionary on each call from one table column: 1 for English, 2 for
        /// Romanian. Column 0 would map each key to itself, and 3 would be out of range and throw.
        /// </summary>
        private static Dictionary<string, string> Column(int column)
        {
            // Ordinal comparison makes lookups case-sensitive and culture-independent, so
            // "Victory" does not find "victory".
            var strings = new Dictionary<string, string>(StringComparer.Ordinal);
            // GetLength(0) is the row count. Add throws on a repeated key, so a duplicated key in
            // the table fails the type's initialization rather than keeping one of the texts.
            // "playAgain" and "training_final_replay" share a text but not a key, which is
            // allowed.
            for (int row = 0; row < Table.GetLength(0); row++) strings.Add(Table[row, 0], Table[row, column]);
            // En and Ro each receive their own dictionary from separate calls.
            return strings;
        }
    }
}
