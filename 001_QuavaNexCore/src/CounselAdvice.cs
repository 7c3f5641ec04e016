/*
 * Suggests a When and How counselling pair for an item, from its dosage form and typed
 * composition. Forms with their own handling technique (topicals, drops, inhalers, non-insulin
 * injections) get fixed advice without the composition being read, and devices and Other get
 * nothing. Every other form is matched against an ordered list of word-start patterns, and the
 * first rule that hits supplies the text, with a shake reminder added for suspensions. Suspensions
 * and syrups that match no rule still get measuring advice; anything else returns null, so nothing
 * is prefilled.
 */
using System.Text.RegularExpressions;

namespace QuavaNex.Core
{
    /// <summary>
    /// Counselling defaults on the Add Item form, matched from what the
    /// pharmacist typed. Ordered, first match wins: methotrexat sits before
    /// folic acid, and insulin before every later rule.
    /// </summary>
    public static class CounselAdvice
    {
        /// <summary>True when every rule's wording fits within the given lengths.</summary>
        internal static bool AllFit(int whenMax, int howMax)
        {
            foreach (Rule rule in Rules)
                if (rule.When.Length > whenMax || rule.How.Length > howMax) return false;
            return true;
        }

        public static CounselSuggestion Suggest(string composition, string form)
        {
            // The form decides first; a form not listed here, or a null form, goes on to
            // composition matching.
            switch (form)
            {
                // Application forms get fixed advice before the composition is read, so a
                // hydrocortisone cream never receives the steroid rule meant for tablets.
                case "Cream":
                case "Ointment":
                case "Gel":
                    return new CounselSuggestion { When = "As directed", How = "Apply a thin layer on the affected area. For external use only. Wash your hands afterwards." };
                case "Drops":
                    return new CounselSuggestion { When = "As directed", How = "Wash your hands first. Do not let the tip touch the eye or ear. Throw away one month after opening." };
                case "Inhaler":
                    return new CounselSuggestion { When = "As directed", How = "Shake, breathe out, then press and breathe in slowly and hold for 10 seconds. Rinse your mouth after a steroid inhaler." };
                case "Injection":
                    // An insulin injection falls through to the insulin rule below.
                    if (!Regex.IsMatch(composition ?? "", @"\binsulin", RegexOptions.IgnoreCase))
                        return new CounselSuggestion { When = "As directed by the doctor", How = "To be given as the doctor has ordered. Store as written on the pack." };
                    // Leaving the switch sends an insulin injection into composition matching,
                    // where the insulin rule answers unless an earlier rule also matches.
                    break;
                case "Other":
                case "Device":
                    // No suggestion at all for these forms, not even the liquid fallback.
                    return null;
            }
            string text = composition ?? "";
            // A blank composition skips every rule and goes straight to the liquid fallback.
            if (text.Trim().Length > 0)
                foreach (Rule rule in Rules)
                    if (rule.Contains.IsMatch(text))
                    {
                        // How is copied into a local so the prefix builds a new string for this
                        // result only, leaving the shared rule untouched.
                        string how = rule.How;
                        // Suspensions get the shake reminder only when it fits; longer How text is
                        // returned without it.
                        if (form == "Suspension" && how.Length <= 170) how = "Shake well before use. " + how;
                        return new CounselSuggestion { When = rule.When, How = how };
                    }
            // Reached only when nothing matched; When stays null because only the way to measure
            // is known.
            if (form == "Suspension" || form == "Syrup")
                return new CounselSuggestion { How = (form == "Suspension" ? "Shake well before use. " : "") + "Measure the dose with the cup or spoon given." };
            return null;
        }

        /// <summary>
        /// One counselling rule: a compiled pattern and the two sentences it suggests.
        /// </summary>
        private sealed class Rule
        {
            /// <summary>
            /// Compiled once when Rules is initialised and reused on every Suggest call.
            /// </summary>
            public readonly Regex Contains;
            public readonly string When;
            public readonly string How;
            /// <summary>
            /// stems is a regex alternation, not plain text: "|" separates names, "\." is a literal
            /// dot, and an extra \b, as in "iron\b" or "\bors\b", also pins the word end. So
            /// "levonorgestrel 0.75" does not match the emergency rule, and "sorbitol" does not
            /// match ORS.
            /// </summary>
            public Rule(string stems, string when, string how)
            {
                // The \b sits only before the group, so each stem matches at a word start with any
                // ending. "pantoprazol" matches "Pantoprazole Sodium", but "cetirizin" cannot
                // match inside "levocetirizine", which therefore has its own stem. "alumin[iu]+m"
                // accepts both aluminium and aluminum.
                Contains = new Regex(@"\b(?:" + stems + @")", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
                When = when;
                How = how;
            }
        }

        /// <summary>
        /// Order is the contract: narrower or higher-stakes rules come before broader ones.
        /// Methotrexat precedes the vitamin rule that holds folic acid, and clavulan precedes the
        /// list with amoxicillin, so co-amoxiclav gets the with-food advice. Sucralfat precedes the
        /// antacids, glimepirid precedes metformin, and calcium precedes cholecalciferol, so
        /// "Calcium + Vitamin D3" gets the spacing advice. Moving a rule changes what every mixture
        /// containing it receives, and AllFit should still hold for any new wording.
        /// </summary>
        private static readonly Rule[] Rules =
        {
            new Rule(@"methotrexat", "After food", "Take ONCE A WEEK on the same day, never daily. Take folic acid as prescribed. Report mouth sores, fever or breathlessness."),
            new Rule(@"alendron|risedron|ibandron", "On an empty stomach", "Take first thing in the morning with a full glass of plain water. Stay upright and do not eat or drink for 30 minutes."),
            new Rule(@"levothyroxin|thyroxin", "On an empty stomach", "Take in the morning with water, 30 to 60 minutes before breakfast or tea. Keep 4 hours apart from calcium, iron and antacids."),
            new Rule(@"warfarin|acenocoumarol|nicoumalon", "At the same time every day", "Do not miss doses. Report any bleeding or dark stools. Keep your blood tests. Ask before taking any new medicine."),
            new Rule(@"insulin", "Before food", "Inject under the skin as you were taught and change the site each time. Keep in the fridge, never freeze. Carry sugar in case of low sugar."),
            new Rule(@"levonorgestrel 1\.5|levonorgestrel 1500", "As soon as possible", "Take one tablet as soon as possible, within 72 hours. If you vomit within 2 hours, take another one."),
            new Rule(@"sucralfat", "On an empty stomach", "Take 1 hour before food. Keep 2 hours apart from other medicines."),
            new Rule(@"lactulos|liquid paraffin|bisacodyl|sodium picosul|ispaghula|isabgol|polyethylene glycol|macrogol", "At bedtime", "Drink plenty of water during the day. Do not use for more than a week without asking the doctor."),
            new Rule(@"pantoprazol|omeprazol|esomeprazol|rabeprazol|lansoprazol|dexlansoprazol|ilaprazol", "Before food", "Take 30 minutes before breakfast. Swallow whole; do not crush or chew."),
            new Rule(@"domperidon|metoclopramid|itoprid|levosulpirid|mosaprid|ondansetron", "Before food", "Take 15 to 30 minutes before meals."),
            new Rule(@"magaldrat|alumin[iu]+m hydroxid|magnesium hydroxid|magnesium trisilicat", "After food", "Take 1 hour after meals and at bedtime. Keep 2 hours apart from other medicines."),
            new Rule(@"glimepirid|gliclazid|glibenclamid|glipizid", "Before food", "Take just before or with the first main meal. Do not skip meals. Sweating, shaking or hunger can mean low sugar: take sugar at once."),
            new Rule(@"voglibos|acarbos", "With food", "Take with the first mouthful of the meal."),
            new Rule(@"metformin", "With food", "Take with or just after a meal to avoid stomach upset. Swallow SR or XR tablets whole."),
            new Rule(@"sitagliptin|vildagliptin|linagliptin|teneligliptin|saxagliptin|dapagliflozin|empagliflozin|canagliflozin", "At the same time every day", "Can be taken with or without food. Drink enough water. Do not stop without asking the doctor."),
            new Rule(@"ibuprofen|diclofenac|aceclofenac|naproxen|etoricoxib|mefenamic|nimesulid|ketorolac|piroxicam|indomethacin|etodolac|lornoxicam|celecoxib", "After food", "Take after food with a full glass of water. Stop and see the doctor if you get stomach pain, black stools or swelling."),
            new Rule(@"aspirin|acetylsalicylic|clopidogrel|prasugrel|ticagrelor", "After food", "Take at the same time every day. Do not stop on your own. Report black stools or unusual bleeding."),
            new Rule(@"prednisolon|methylprednisolon|dexamethason|deflazacort|betamethason|hydrocortison", "After food", "Take in the morning after breakfast. Do not stop suddenly after long use; the dose is reduced as the doctor says."),
            new Rule(@"clavulan", "With food", "Take at the start of a meal. Complete the full course even if you feel better."),
            new Rule(@"doxycyclin|minocyclin|tetracyclin", "After food", "Take with a full glass of water and stay upright for 30 minutes. Avoid milk, antacids and iron within 2 hours. Complete the course."),
            new Rule(@"ciprofloxacin|levofloxacin|ofloxacin|norfloxacin|moxifloxacin", "After food", "Drink plenty of water. Keep 2 hours apart from milk, antacids, calcium and iron. Complete the full course."),
            new Rule(@"metronidazol|tinidazol|ornidazol|secnidazol", "After food", "No alcohol during the course and for 3 days after it. Complete the full course."),
            new Rule(@"amoxycillin|amoxicillin|ampicillin|cloxacillin|cefixim|cefpodoxim|cefuroxim|cephalexin|cefalexin|cefadroxil|cefdinir|azithromycin|clarithromycin|erythromycin|roxithromycin|linezolid|nitrofurantoin|cotrimoxazol|sulfamethoxazol|clindamycin|faropenem", "After food", "Take at evenly spaced times. Complete the full course even if you feel better."),
            new Rule(@"fluconazol|itraconazol|terbinafin|griseofulvin", "After food", "Take for the full time prescribed, even after the skin looks clear. Avoid alcohol."),
            new Rule(@"albendazol|mebendazol", "After food", "Chew the tablet or swallow it with water. Repeat the dose only if the doctor says so."),
            new Rule(@"dextromethorphan|ambroxol|guaiphenesin|guaifenesin|bromhexin|phenylephrin|terbutalin", "After food", "Take with water after food. May cause drowsiness; do not drive if sleepy."),
            new Rule(@"cetirizin|levocetirizin|chlorpheniramin|hydroxyzin|pheniramin|promethazin|diphenhydramin", "At bedtime", "May make you sleepy. Do not drive or use machines if drowsy. Avoid alcohol."),
            new Rule(@"montelukast", "At bedtime", "Take in the evening, every day, even when you feel well."),
            new Rule(@"fexofenadin|loratadin|desloratadin|bilastin", "At the same time every day", "Avoid fruit juice within 2 hours of the dose."),
            new Rule(@"alprazolam|clonazepam|diazepam|lorazepam|nitrazepam|zolpidem|etizolam", "At bedtime", "Causes drowsiness. Do not drive or drink alcohol. Take only as prescribed and do not stop suddenly."),
            new Rule(@"escitalopram|sertralin|fluoxetin|paroxetin|venlafaxin|desvenlafaxin|duloxetin", "At the same time every day", "Takes 2 to 4 weeks to work fully. Do not stop suddenly. Tell the doctor if your mood gets worse."),
            new Rule(@"amitriptylin|nortriptylin|mirtazapin|quetiapin|olanzapin", "At bedtime", "May cause drowsiness and a dry mouth. Do not drive if sleepy. Do not stop suddenly."),
            new Rule(@"phenytoin|carbamazepin|oxcarbazepin|valpro|levetiracetam|lamotrigin|topiramat|gabapentin|pregabalin", "After food", "Take at the same times every day and never miss a dose. Do not stop suddenly. May cause drowsiness."),
            new Rule(@"atorvastatin|rosuvastatin|simvastatin|pitavastatin", "At bedtime", "Take at the same time every day. Report unexplained muscle pain or weakness."),
            new Rule(@"furosemid|frusemid|torsemid|torasemid|hydrochlorothiazid|chlorthalidon|indapamid|spironolacton", "In the morning", "Take in the morning so that passing urine does not disturb your sleep."),
            new Rule(@"amlodipin|cilnidipin|nifedipin|telmisartan|losartan|olmesartan|valsartan|ramipril|enalapril|lisinopril|perindopril|metoprolol|atenolol|bisoprolol|nebivolol|propranolol|carvedilol", "At the same time every day", "Take every day even when you feel well. Do not stop on your own. Get up slowly if you feel dizzy."),
            new Rule(@"isosorbid|nitroglycerin|glyceryl trinitrat", "As directed", "For chest pain, sit down before putting a tablet under the tongue. Headache is common at first."),
            new Rule(@"tamsulosin|alfuzosin|silodosin|dutasterid|finasterid", "After food", "Take after the same meal each day, best after dinner. Get up slowly; it can cause dizziness."),
            new Rule(@"sildenafil|tadalafil", "When needed", "Never take with nitrate heart medicines. Not more than once a day."),
            new Rule(@"ferrous|ferric|carbonyl iron|iron\b", "After food", "Avoid tea, coffee, milk and antacids within 2 hours. Stools may turn black; that is harmless."),
            new Rule(@"calcium", "After food", "Keep 2 hours apart from iron and 4 hours apart from thyroid tablets."),
            new Rule(@"cholecalciferol|vitamin d", "After food", "Take after a meal. A 60,000 IU dose is weekly or monthly, never daily, unless the doctor says so."),
            new Rule(@"tramadol|tapentadol|codein", "After food", "May cause drowsiness or nausea. Do not drive or drink alcohol. Take only as prescribed."),
            new Rule(@"paracetamol|acetaminophen", "When needed", "Leave 4 to 6 hours between doses and take no more than 4 doses in 24 hours. Do not take other medicines that contain paracetamol."),
            new Rule(@"oral rehydration|\bors\b", "When needed", "Dissolve the whole sachet in the amount of clean water written on it. Sip often. Throw away after 24 hours."),
            new Rule(@"saccharomyces|lactobacillus|lactic acid bacillus|bacillus clausii", "After food", "Do not mix with hot food or drink. Keep 2 hours apart from antibiotics."),
            new Rule(@"loperamid", "When needed", "Drink ORS as well. See a doctor if there is blood in the stool or a fever."),
            new Rule(@"drotaverin|dicyclomin|hyoscin|mebeverin", "When needed", "For cramps. May cause a dry mouth or blurred vision; do not drive if affected."),
            new Rule(@"betahistin|flunarizin|cinnarizin", "After food", "Take regularly as prescribed. May cause drowsiness."),
            new Rule(@"progesteron|dydrogesteron|norethisteron", "At the same time every day", "Take exactly as prescribed, for the days advised."),
            new Rule(@"methylcobalamin|mecobalamin|folic acid|multivitamin|vitamin b|vitamin c|vitamin e|zinc", "After food", "Take after a meal with water.")
        };
    }
}
