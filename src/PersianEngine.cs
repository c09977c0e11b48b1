/*
 * Normalizes Persian text and offers two ways to handle it. The first is a whole-phrase lookup of
 * idioms that returns curated English or German renderings in three tones. The second is a
 * rule-based rewrite of colloquial Persian into standard written Persian before machine
 * translation. Both start with NormalizePersianText, which unifies Arabic letter variants and
 * collapses spaces; the lookup also passes through NormalizeKey, which turns punctuation and ZWNJ
 * into spaces so that spelling variants of an idiom reach the same key. The rewrite runs an
 * ordered list of whole-word colloquial rules, then joins a "می" or "نمی" prefix to its verb with
 * ZWNJ, and for the Formal tone applies a second list of plain substring rules.
 * IsSimpleNounPhraseCandidate is a separate quick check on length, punctuation and word count, and
 * this class only reads its static tables, so no state carries from one call to the next.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace CornerTranslator
{
    /// <summary>
    /// Represents a high-quality predefined Persian phrase mapping.
    /// </summary>
    public class PersianPhraseMatch
    {
        /// <summary>
        /// English renderings in three tones. TryBuildDirectMatch picks one of them by the tone
        /// argument when the target language is "en" and offers the other two as alternatives.
        /// </summary>
        public string EnglishNatural;
        public string EnglishCasual;
        public string EnglishFormal;
        /// <summary>
        /// German counterparts of the three English fields, used the same way when the target
        /// language is "de". No other language has renderings here, so any other target makes the
        /// direct match return null.
        /// </summary>
        public string GermanNatural;
        public string GermanCasual;
        public string GermanFormal;
        /// <summary>
        /// Persian gloss of the idiom. It is copied unchanged into GrammarNote whatever the target
        /// language or tone.
        /// </summary>
        public string Note;
    }

    /// <summary>
    /// Local Persian processing engine.
    /// Uses linguistic pre-processing and a rule-based dictionary.
    /// </summary>
    public static class PersianEngine
    {
        // Curated Idioms & Sentence Structures
        private static readonly Dictionary<string, PersianPhraseMatch> DirectPhrases = new Dictionary<string, PersianPhraseMatch>(StringComparer.OrdinalIgnoreCase)
        {
            // --- Gratitude & Politeness ---
            { "دمت گرم", new PersianPhraseMatch {
                EnglishNatural = "Thank you so much!",
                EnglishCasual = "Thanks a ton, you're awesome!",
                EnglishFormal = "I truly appreciate your kindness.",
                GermanNatural = "Vielen Dank!",
                GermanCasual = "Danke dir, echt stark!",
                GermanFormal = "Herzlichen Dank für Ihre Hilfe.",
                Note = "اصطلاح محاوره\u200Cای تشکر و قدردانی صمیمی"
            }},
            { "خسته نباشی", new PersianPhraseMatch {
                EnglishNatural = "Good job! Thanks for your hard work.",
                EnglishCasual = "Keep it up, great job!",
                EnglishFormal = "Thank you for your hard work.",
                GermanNatural = "Gute Arbeit!",
                GermanCasual = "Super gemacht, ruh dich gut aus!",
                GermanFormal = "Vielen Dank für Ihren engagierten Einsatz.",
                Note = "اصطلاح رایج برای قدردانی از زحمت و کار فرد مقابل"
            }},
            { "خسته نباشید", new PersianPhraseMatch {
                EnglishNatural = "Good job, everyone!",
                EnglishCasual = "Great work today!",
                EnglishFormal = "Thank you all for your hard work.",
                GermanNatural = "Gute Arbeit!",
                GermanCasual = "Danke euch für die tolle Arbeit!",
                GermanFormal = "Vielen Dank für Ihren Einsatz.",
                Note = "اصطلاح قدردانی محترمانه از کار و تلاش"
            }},
            { "دستت درد نکنه", new PersianPhraseMatch {
                EnglishNatural = "Thank you!",
                EnglishCasual = "Thanks a lot!",
                EnglishFormal = "Thank you very much indeed.",
                GermanNatural = "Vielen Dank!",
                GermanCasual = "Danke dir sehr!",
                GermanFormal = "Ich danke Ihnen herzlich.",
                Note = "تشکر صمیمی و محاوره\u200Cای"
            }},
            { "دستتون درد نکنه", new PersianPhraseMatch {
                EnglishNatural = "Thank you very much!",
                EnglishCasual = "Thanks so much!",
                EnglishFormal = "I sincerely thank you.",
                GermanNatural = "Vielen herzlichen Dank!",
                GermanCasual = "Danke Ihnen sehr!",
                GermanFormal = "Ich danke Ihnen vielmals.",
                Note = "تشکر محترمانه"
            }},
            { "نوش جان", new PersianPhraseMatch {
                EnglishNatural = "Enjoy your meal!",
                EnglishCasual = "Enjoy!",
                EnglishFormal = "Bon appétit!",
                GermanNatural = "Guten Appetit!",
                GermanCasual = "Lass es dir schmecken!",
                GermanFormal = "Guten Appetit und wohl bekomm's!",
                Note = "اصطلاح هنگام صرف غذا یا نوشیدنی"
            }},
            { "چشم", new PersianPhraseMatch {
                EnglishNatural = "Sure, will do.",
                EnglishCasual = "Got it, on it!",
                EnglishFormal = "Certainly, it will be done.",
                GermanNatural = "Gerne, wird erledigt.",
                GermanCasual = "Alles klar, mache ich!",
                GermanFormal = "Selbstverständlich, ich kümmere mich darum.",
                Note = "به معنی «حتماً / روی چشم / انجام می\u200Cدهم»"
            }},
            { "حسش نیست", new PersianPhraseMatch {
                EnglishNatural = "I don't feel like it.",
                EnglishCasual = "I'm really not in the mood.",
                EnglishFormal = "I am not inclined to do this right now.",
                GermanNatural = "Ich habe keine Lust dazu.",
                GermanCasual = "Hab gerade echt keinen Bock.",
                GermanFormal = "Mir fehlt momentan die Motivation dazu.",
                Note = "حالت نداشتن حوصله یا انگیزه"
            }},
            { "حوصله ندارم", new PersianPhraseMatch {
                EnglishNatural = "I'm not in the mood.",
                EnglishCasual = "I don't have the energy right now.",
                EnglishFormal = "I do not feel up to it at the moment.",
                GermanNatural = "Ich habe keine Lust.",
                GermanCasual = "Hab gerade keine Nerven dafür.",
                GermanFormal = "Ich bin momentan leider nicht in der Stimmung.",
                Note = "حالت بی\u200Cحوصلگی"
            }},
            { "ایول", new PersianPhraseMatch {
                EnglishNatural = "Awesome!",
                EnglishCasual = "Way to go! Nice!",
                EnglishFormal = "Excellent work!",
                GermanNatural = "Klasse!",
                GermanCasual = "Mega! Echt stark!",
                GermanFormal = "Ausgezeichnet!",
                Note = "تشویق و تحسین محاوره\u200Cای"
            }},
            { "دمت جیز", new PersianPhraseMatch {
                EnglishNatural = "You're awesome!",
                EnglishCasual = "Nailed it!",
                EnglishFormal = "Bravo!",
                GermanNatural = "Echt stark!",
                GermanCasual = "Voll cool von dir!",
                GermanFormal = "Hervorragend!",
                Note = "تحسین صمیمی"
            }},
            { "بیخیال", new PersianPhraseMatch {
                EnglishNatural = "Never mind.",
                EnglishCasual = "Forget about it, chill.",
                EnglishFormal = "Please disregard that.",
                GermanNatural = "Vergiss es.",
                GermanCasual = "Ach, egal!",
                GermanFormal = "Lassen wir das auf sich beruhen.",
                Note = "به معنی رها کردن موضوع"
            }},
            { "حله", new PersianPhraseMatch {
                EnglishNatural = "Sounds good.",
                EnglishCasual = "All set, we're good!",
                EnglishFormal = "Agreed, everything is settled.",
                GermanNatural = "Alles klar.",
                GermanCasual = "Passt! Geht klar.",
                GermanFormal = "Einverstanden, das ist geklärt.",
                Note = "تایید و موافقت سریع"
            }},
            { "اوکیه", new PersianPhraseMatch {
                EnglishNatural = "It's okay.",
                EnglishCasual = "All good!",
                EnglishFormal = "That is acceptable.",
                GermanNatural = "Das ist in Ordnung.",
                GermanCasual = "Passt schon!",
                GermanFormal = "Das geht in Ordnung.",
                Note = "تایید محاوره\u200Cای"
            }},
            { "فدات", new PersianPhraseMatch {
                EnglishNatural = "Much love!",
                EnglishCasual = "Take care, buddy!",
                EnglishFormal = "With warm regards.",
                GermanNatural = "Alles Liebe!",
                GermanCasual = "Mach's gut, mein Lieber!",
                GermanFormal = "Mit herzlichen Grüßen.",
                Note = "ابراز محبت و صمیمیت"
            }},
            { "قربونت", new PersianPhraseMatch {
                EnglishNatural = "Take care!",
                EnglishCasual = "Thanks buddy, much love!",
                EnglishFormal = "My sincere regards.",
                GermanNatural = "Alles Gute!",
                GermanCasual = "Danke dir, mach's gut!",
                GermanFormal = "Herzlichen Dank und alles Gute.",
                Note = "تشکر و خداحافظی صمیمی"
            }},
            { "نوکرتم", new PersianPhraseMatch {
                EnglishNatural = "At your service!",
                EnglishCasual = "Anytime, bro!",
                EnglishFormal = "Always happy to help.",
                GermanNatural = "Immer gerne!",
                GermanCasual = "Jederzeit für dich da!",
                GermanFormal = "Stets zu Ihren Diensten.",
                Note = "تواضع و صمیمیت محاوره\u200Cای"
            }},
            { "مخلصیم", new PersianPhraseMatch {
                EnglishNatural = "Much respect!",
                EnglishCasual = "Always got your back!",
                EnglishFormal = "With utmost respect.",
                GermanNatural = "Mit großem Respekt!",
                GermanCasual = "Immer gerne, Kumpel!",
                GermanFormal = "Hochachtungsvoll.",
                Note = "تواضع دوستانه"
            }},
            { "لطف داری", new PersianPhraseMatch {
                EnglishNatural = "You're too kind.",
                EnglishCasual = "That's super sweet of you!",
                EnglishFormal = "That is very kind of you.",
                GermanNatural = "Das ist sehr lieb von dir.",
                GermanCasual = "Voll nett von dir!",
                GermanFormal = "Das ist äußerst freundlich von Ihnen.",
                Note = "تشکر از تعریف طرف مقابل"
            }},
            { "لطف دارید", new PersianPhraseMatch {
                EnglishNatural = "You're very kind.",
                EnglishCasual = "So nice of you!",
                EnglishFormal = "That is very generous of you.",
                GermanNatural = "Das ist sehr freundlich von Ihnen.",
                GermanCasual = "Sehr nett von Ihnen!",
                GermanFormal = "Ich danke Ihnen für Ihre Freundlichkeit.",
                Note = "تشکر محترمانه"
            }},
            { "قابل نداره", new PersianPhraseMatch {
                EnglishNatural = "It's on me, don't mention it.",
                EnglishCasual = "No worries, it's yours!",
                EnglishFormal = "Please, it is my pleasure.",
                GermanNatural = "Das geht auf mich, gern geschehen.",
                GermanCasual = "Schon gut, passt schon!",
                GermanFormal = "Bitte, das ist doch selbstverständlich.",
                Note = "تعارف محترمانه یا هنگام تعارف حساب"
            }},
            { "تعارف نکن", new PersianPhraseMatch {
                EnglishNatural = "Don't be shy, go ahead.",
                EnglishCasual = "Come on, don't hold back!",
                EnglishFormal = "Please feel completely at home.",
                GermanNatural = "Genier dich nicht!",
                GermanCasual = "Greif ruhig zu!",
                GermanFormal = "Bitte zögern Sie nicht.",
                Note = "دعوت به راحتی بدون تعارف"
            }},
            { "سرت شلوغه", new PersianPhraseMatch {
                EnglishNatural = "Are you busy?",
                EnglishCasual = "Got a lot on your plate?",
                EnglishFormal = "Are you occupied at the moment?",
                GermanNatural = "Bist du gerade beschäftigt?",
                GermanCasual = "Hast du viel um die Ohren?",
                GermanFormal = "Sind Sie derzeit stark eingespannt?",
                Note = "پرسیدن درباره مشغله کاری"
            }},
            { "کارم گیره", new PersianPhraseMatch {
                EnglishNatural = "I'm stuck and need help.",
                EnglishCasual = "I'm in a bit of a bind.",
                EnglishFormal = "I am facing an urgent issue.",
                GermanNatural = "Ich stecke fest.",
                GermanCasual = "Ich hänge gerade fest.",
                GermanFormal = "Ich habe ein dringendes Problem.",
                Note = "بیان گرفتار شدن در یک کار"
            }},
            { "کارت درسته", new PersianPhraseMatch {
                EnglishNatural = "You nailed it!",
                EnglishCasual = "You're killing it!",
                EnglishFormal = "Well done indeed.",
                GermanNatural = "Du hast es drauf!",
                GermanCasual = "Stark gemacht!",
                GermanFormal = "Ausgezeichnete Arbeit.",
                Note = "تحسین مهارت طرف مقابل"
            }},
            { "شوخی کردم", new PersianPhraseMatch {
                EnglishNatural = "Just kidding!",
                EnglishCasual = "Only joking!",
                EnglishFormal = "I was only joking.",
                GermanNatural = "Nur Spaß!",
                GermanCasual = "War nur ein Witz!",
                GermanFormal = "Das war lediglich ein Scherz.",
                Note = "اصلاح شوخی"
            }},
            { "جدی میگی", new PersianPhraseMatch {
                EnglishNatural = "Are you serious?",
                EnglishCasual = "Wait, for real?",
                EnglishFormal = "Are you being serious?",
                GermanNatural = "Meinst du das ernst?",
                GermanCasual = "Echt jetzt?",
                GermanFormal = "Ist das Ihr Ernst?",
                Note = "پرسش از جدی بودن موضوع"
            }},
            { "حواسم نبود", new PersianPhraseMatch {
                EnglishNatural = "I didn't notice, my bad.",
                EnglishCasual = "Oops, slipped my mind!",
                EnglishFormal = "Apologies, I overlooked that.",
                GermanNatural = "Das habe ich übersehen, tut mir leid.",
                GermanCasual = "Ups, hab nicht aufgepasst!",
                GermanFormal = "Entschuldigung, das ist mir entgangen.",
                Note = "عذرخواهی بابت بی\u200Cتوجهی"
            }},
            { "چخبر", new PersianPhraseMatch {
                EnglishNatural = "What's up?",
                EnglishCasual = "Hey, what's new?",
                EnglishFormal = "How have you been?",
                GermanNatural = "Was gibt's Neues?",
                GermanCasual = "Hey, was geht?",
                GermanFormal = "Wie geht es Ihnen?",
                Note = "احوال\u200Cپرسی سریع"
            }},
            { "چه خبر", new PersianPhraseMatch {
                EnglishNatural = "What's up?",
                EnglishCasual = "What's going on?",
                EnglishFormal = "What is new?",
                GermanNatural = "Was gibt es Neues?",
                GermanCasual = "Was ist los?",
                GermanFormal = "Was gibt es Aktuelles?",
                Note = "احوال\u200Cپرسی"
            }},
            { "مراقب خودت باش", new PersianPhraseMatch {
                EnglishNatural = "Take care of yourself.",
                EnglishCasual = "Stay safe!",
                EnglishFormal = "Please take good care of yourself.",
                GermanNatural = "Pass auf dich auf.",
                GermanCasual = "Mach's gut und pass auf dich auf!",
                GermanFormal = "Bitte passen Sie gut auf sich auf.",
                Note = "دعای خیر و خداحافظی"
            }},
            { "مواظب باش", new PersianPhraseMatch {
                EnglishNatural = "Be careful!",
                EnglishCasual = "Watch out!",
                EnglishFormal = "Please exercise caution.",
                GermanNatural = "Sei vorsichtig!",
                GermanCasual = "Pass auf!",
                GermanFormal = "Bitte seien Sie vorsichtig.",
                Note = "هشدار دوستانه"
            }},
            { "خوش بگذره", new PersianPhraseMatch {
                EnglishNatural = "Have fun!",
                EnglishCasual = "Enjoy yourself!",
                EnglishFormal = "Have a wonderful time!",
                GermanNatural = "Viel Spaß!",
                GermanCasual = "Hab eine tolle Zeit!",
                GermanFormal = "Ich wünsche Ihnen viel Vergnügen!",
                Note = "آرزوی اوقات خوش"
            }},
            { "سفر بخیر", new PersianPhraseMatch {
                EnglishNatural = "Have a safe trip!",
                EnglishCasual = "Safe travels!",
                EnglishFormal = "Wishing you a pleasant journey.",
                GermanNatural = "Gute Reise!",
                GermanCasual = "Komm gut an!",
                GermanFormal = "Ich wünsche Ihnen eine angenehme Reise.",
                Note = "بدرقه مسافر"
            }},
            { "مبارکه", new PersianPhraseMatch {
                EnglishNatural = "Congratulations!",
                EnglishCasual = "Congrats! Enjoy it!",
                EnglishFormal = "Congratulations on this occasion!",
                GermanNatural = "Herzlichen Glückwunsch!",
                GermanCasual = "Glückwunsch, viel Freude damit!",
                GermanFormal = "Meinen herzlichen Glückwunsch!",
                Note = "تبریک"
            }},
            { "حق با توئه", new PersianPhraseMatch {
                EnglishNatural = "You're right.",
                EnglishCasual = "Fair enough, you're right.",
                EnglishFormal = "You are quite right.",
                GermanNatural = "Du hast recht.",
                GermanCasual = "Stimmt, hast recht.",
                GermanFormal = "Sie haben vollkommen recht.",
                Note = "تایید حرف طرف مقابل"
            }},
            { "ببخشید دیر شد", new PersianPhraseMatch {
                EnglishNatural = "Sorry I'm late.",
                EnglishCasual = "My bad for the delay!",
                EnglishFormal = "Apologies for the delay.",
                GermanNatural = "Entschuldigung für die Verspätung.",
                GermanCasual = "Sorry, bin zu spät!",
                GermanFormal = "Ich bitte um Entschuldigung für die Verzögerung.",
                Note = "عذرخواهی بابت تاخیر"
            }},
            { "عجله دارم", new PersianPhraseMatch {
                EnglishNatural = "I'm in a hurry.",
                EnglishCasual = "Gotta run, I'm in a rush!",
                EnglishFormal = "I am pressed for time.",
                GermanNatural = "Ich habe es eilig.",
                GermanCasual = "Bin gerade voll im Stress!",
                GermanFormal = "Ich bin leider in Eile.",
                Note = "بیان کمبود وقت"
            }},
            { "نگران نباش", new PersianPhraseMatch {
                EnglishNatural = "Don't worry.",
                EnglishCasual = "No worries, it's all good!",
                EnglishFormal = "Please do not worry.",
                GermanNatural = "Mach dir keine Sorgen.",
                GermanCasual = "Keine Sorge!",
                GermanFormal = "Machen Sie sich bitte keine Sorgen.",
                Note = "آرامش دادن"
            }},
            { "به زودی", new PersianPhraseMatch {
                EnglishNatural = "See you soon.",
                EnglishCasual = "Talk soon!",
                EnglishFormal = "In the near future.",
                GermanNatural = "Bis bald.",
                GermanCasual = "Bis gleich!",
                GermanFormal = "In Kürze.",
                Note = "زمانی نزدیک"
            }},
            { "عالیه", new PersianPhraseMatch {
                EnglishNatural = "That's great!",
                EnglishCasual = "Awesome!",
                EnglishFormal = "That is wonderful.",
                GermanNatural = "Das ist super!",
                GermanCasual = "Mega gut!",
                GermanFormal = "Das ist ausgezeichnet.",
                Note = "تحسین"
            }},
            { "خیلی باحاله", new PersianPhraseMatch {
                EnglishNatural = "It's really cool!",
                EnglishCasual = "That's super dope!",
                EnglishFormal = "That is very impressive.",
                GermanNatural = "Das ist echt cool!",
                GermanCasual = "Voll cool!",
                GermanFormal = "Das ist äußerst bemerkenswert.",
                Note = "تعریف صمیمی"
            }},
            { "به موقع رسیدی", new PersianPhraseMatch {
                EnglishNatural = "You arrived right on time.",
                EnglishCasual = "Just in time!",
                EnglishFormal = "You arrived punctually.",
                GermanNatural = "Du bist genau richtig gekommen.",
                GermanCasual = "Gerade rechtzeitig!",
                GermanFormal = "Sie sind genau pünktlich eingetroffen.",
                Note = "به موقع رسیدن"
            }}
        };

        // Colloquial -> standard Persian rewrite rules (applied in order)
        private static readonly List<KeyValuePair<string, string>> ColloquialReplacements = new List<KeyValuePair<string, string>>
        {
            new KeyValuePair<string, string>("دستت درد نکنه", "سپاسگزارم"),
            new KeyValuePair<string, string>("دستتون درد نکنه", "سپاسگزارم"),
            new KeyValuePair<string, string>("خسته نباشید", "ممنون از زحمت شما"),
            new KeyValuePair<string, string>("خسته نباشی", "ممنون از زحمت تو"),
            new KeyValuePair<string, string>("دمت گرم", "خیلی ممنونم"),
            new KeyValuePair<string, string>("دمتون گرم", "خیلی ممنونم"),
            new KeyValuePair<string, string>("نوش جان", "غذای خوبی میل کنید"),
            new KeyValuePair<string, string>("حسش نیست", "حوصله ندارم"),
            new KeyValuePair<string, string>("سرت شلوغه", "خیلی مشغول هستی"),
            new KeyValuePair<string, string>("سرتون شلوغه", "خیلی مشغول هستید"),
            new KeyValuePair<string, string>("کار واجب دارم", "کار بسیار فوری دارم"),
            new KeyValuePair<string, string>("کارم گیره", "کار فوری و مشکل دارم"),
            new KeyValuePair<string, string>("کارت درسته", "کارت عالی است"),
            new KeyValuePair<string, string>("حق با توئه", "حق با تو است"),
            new KeyValuePair<string, string>("سر به سرم نذار", "با من شوخی نکن"),
            new KeyValuePair<string, string>("یه لحظه وایسا", "یک لحظه صبر کن"),
            new KeyValuePair<string, string>("چه خبر", "چه خبر است"),
            new KeyValuePair<string, string>("چخبر", "چه خبر است"),
            new KeyValuePair<string, string>("چیکار کنم", "چه کار کنم"),
            new KeyValuePair<string, string>("چیکار میکنی", "چه کار می\u200Cکنی"),
            new KeyValuePair<string, string>("چیکار می\u200Cکنی", "چه کار می\u200Cکنی"),
            new KeyValuePair<string, string>("قابل نداره", "لطفاً تعارف نکنید، هدیه است"),
            new KeyValuePair<string, string>("تعارف نکن", "راحت باش"),
            new KeyValuePair<string, string>("فدات شم", "ممنونم دوست عزیز"),
            new KeyValuePair<string, string>("فدات", "ممنونم دوست عزیز"),
            new KeyValuePair<string, string>("قربونت", "ممنونم دوست عزیز"),
            new KeyValuePair<string, string>("نوکرتم", "در خدمتم"),
            new KeyValuePair<string, string>("مخلصیم", "با احترام"),
            new KeyValuePair<string, string>("بیخیال", "فراموش کن"),
            new KeyValuePair<string, string>("خیلی باحاله", "بسیار جالب و عالی است"),
            new KeyValuePair<string, string>("باحاله", "جالب است"),
            new KeyValuePair<string, string>("باحال", "جالب"),
            new KeyValuePair<string, string>("خفنه", "فوق\u200Cالعاده است"),
            new KeyValuePair<string, string>("خفن", "فوق\u200Cالعاده"),
            new KeyValuePair<string, string>("ایول", "آفرین، عالی است"),
            new KeyValuePair<string, string>("حله", "قبول است"),
            new KeyValuePair<string, string>("اوکیه", "خوب است"),
            new KeyValuePair<string, string>("چطوری", "چطور هستی"),
            new KeyValuePair<string, string>("چطورین", "چطور هستید"),
            new KeyValuePair<string, string>("چجوری", "چطور"),
            new KeyValuePair<string, string>("واسه چی", "برای چه"),
            new KeyValuePair<string, string>("واسه", "برای"),
            new KeyValuePair<string, string>("داداش", "دوست من"),
            new KeyValuePair<string, string>("یه ", "یک "),
            new KeyValuePair<string, string>("توی ", "در "),
            new KeyValuePair<string, string>("بهم ", "به من "),
            new KeyValuePair<string, string>("بهت ", "به تو "),
            new KeyValuePair<string, string>("بهش ", "به او "),
            new KeyValuePair<string, string>("برام ", "برای من "),
            new KeyValuePair<string, string>("برات ", "برای تو "),
            new KeyValuePair<string, string>("براش ", "برای او "),
            new KeyValuePair<string, string>("برامون ", "برای ما "),
            new KeyValuePair<string, string>("میخوام", "می\u200Cخواهم"),
            new KeyValuePair<string, string>("می خوام", "می\u200Cخواهم"),
            new KeyValuePair<string, string>("نمیخوام", "نمی\u200Cخواهم"),
            new KeyValuePair<string, string>("نمی خوام", "نمی\u200Cخواهم"),
            new KeyValuePair<string, string>("میخوای", "می\u200Cخواهی"),
            new KeyValuePair<string, string>("میخوایم", "می\u200Cخواهیم"),
            new KeyValuePair<string, string>("میدونم", "می\u200Cدانم"),
            new KeyValuePair<string, string>("می دونم", "می\u200Cدانم"),
            new KeyValuePair<string, string>("نمیدونم", "نمی\u200Cدانم"),
            new KeyValuePair<string, string>("نمی دونم", "نمی\u200Cدانم"),
            new KeyValuePair<string, string>("میتونم", "می\u200Cتوانم"),
            new KeyValuePair<string, string>("می تونم", "می\u200Cتوانم"),
            new KeyValuePair<string, string>("نمیتونم", "نمی\u200Cتوانم"),
            new KeyValuePair<string, string>("نمی تونم", "نمی\u200Cتوانم"),
            new KeyValuePair<string, string>("میتونی", "می\u200Cتوانی"),
            new KeyValuePair<string, string>("می تونی", "می\u200Cتوانی"),
            new KeyValuePair<string, string>("نمیتونی", "نمی\u200Cتوانی"),
            new KeyValuePair<string, string>("میرم", "می\u200Cروم"),
            new KeyValuePair<string, string>("می رم", "می\u200Cروم"),
            new KeyValuePair<string, string>("میام", "می\u200Cآیم"),
            new KeyValuePair<string, string>("نمیام", "نمی\u200Cآیم"),
            new KeyValuePair<string, string>("میشه", "می\u200Cشود"),
            new KeyValuePair<string, string>("می شه", "می\u200Cشود"),
            new KeyValuePair<string, string>("نمیشه", "نمی\u200Cشود"),
            new KeyValuePair<string, string>("نمی شه", "نمی\u200Cشود"),
            new KeyValuePair<string, string>("میاد", "می\u200Cآید"),
            new KeyValuePair<string, string>("نمیاد", "نمی\u200Cآید"),
            new KeyValuePair<string, string>("بدم", "بدهم"),
            new KeyValuePair<string, string>("بدی", "بدهی"),
            new KeyValuePair<string, string>("بده", "بدهد"),
            new KeyValuePair<string, string>("بگم", "بگویم"),
            new KeyValuePair<string, string>("بگی", "بگویی"),
            new KeyValuePair<string, string>("برم", "بروم"),
            new KeyValuePair<string, string>("بری", "بروی"),
            new KeyValuePair<string, string>("بذار", "بگذار"),
            new KeyValuePair<string, string>("وایسا", "صبر کن"),
            new KeyValuePair<string, string>("الان", "اکنون"),
            new KeyValuePair<string, string>("اصلا", "اصلاً"),
            new KeyValuePair<string, string>("حتما", "حتماً"),
            new KeyValuePair<string, string>("لطفا", "لطفاً")
        };

        // Informal -> formal rewrite rules used for the Formal tone
        private static readonly List<KeyValuePair<string, string>> FormalReplacements = new List<KeyValuePair<string, string>>
        {
            new KeyValuePair<string, string>("به تو ", "به شما "),
            new KeyValuePair<string, string>("برای تو ", "برای شما "),
            new KeyValuePair<string, string>("می\u200Cتوانی", "می\u200Cتوانید"),
            new KeyValuePair<string, string>("نمی\u200Cتوانی", "نمی\u200Cتوانید"),
            new KeyValuePair<string, string>("می\u200Cخواهی", "می\u200Cخواهید"),
            new KeyValuePair<string, string>("صبر کن", "لطفاً صبر بفرمایید"),
            new KeyValuePair<string, string>("زنگ بزن", "لطفاً تماس بگیرید"),
            new KeyValuePair<string, string>("بفرست", "لطفاً ارسال بفرمایید"),
            new KeyValuePair<string, string>("مرسی", "بسیار سپاسگزارم"),
            new KeyValuePair<string, string>("ممنون", "سپاسگزارم")
        };

        /// <summary>
        /// Unifies Arabic letter variants, trims and collapses repeated spaces.
        /// </summary>
        public static string NormalizePersianText(string text)
        {
            // Null, empty and whitespace-only input is returned exactly as given, without
            // trimming, so callers can get null or a blank string back and must handle both.
            if (string.IsNullOrWhiteSpace(text))
                return text;

            // From here the text holds at least one visible character. Trimming first leaves only
            // inner runs of spaces for the collapse step below.
            string normalized = text.Trim();
            // The Arabic yeh and Arabic kaf code points become the Persian yeh and keheh. Input
            // typed with either set of letters can then match the Persian spellings used in the
            // tables and rules of this class.
            normalized = normalized.Replace('ي', 'ی').Replace('ك', 'ک');
            // Teh marbuta is folded into heh. The change only goes one way, so table entries must
            // spell such words with heh to be reachable.
            normalized = normalized.Replace('ة', 'ه');
            // Only runs of two or more spaces or tabs shrink to one space. A single tab and any
            // line breaks stay as they are, e.g. "سلام", two spaces, a tab and "خوبی" becomes
            // "سلام خوبی".
            normalized = Regex.Replace(normalized, @"[ \t]{2,}", " ");
            return normalized;
        }

        /// <summary>
        /// Builds the DirectPhrases lookup key. For example, "خسته" joined by a ZWNJ to "نباشید"
        /// and followed by "!" becomes "خسته نباشید " after the punctuation step and then "خسته
        /// نباشید" after trimming, which is a dictionary key.
        /// </summary>
        private static string NormalizeKey(string text)
        {
            // Letter unification and trimming run first, so input typed with Arabic letter
            // variants can still reach the Persian keys.
            string key = NormalizePersianText(text);
            // Question marks, exclamation marks, periods, Persian and Latin commas and ZWNJ all
            // become spaces, so ZWNJ-joined and space-separated spellings give the same key. The
            // Trim drops the space that trailing punctuation leaves behind.
            key = Regex.Replace(key, "[؟?!.،,\u200C]+", " ").Trim();
            // Unlike NormalizePersianText this uses \s, so runs of two or more mixed spaces, tabs
            // or line breaks become one space. A lone tab or line break between words stays in
            // place.
            key = Regex.Replace(key, @"\s{2,}", " ");
            return key;
        }

        /// <summary>
        /// Returns a curated translation for a known Persian idiom, or null when none applies.
        /// </summary>
        public static TranslationResult TryBuildDirectMatch(string persianText, string targetLang, string tone)
        {
            // persianText must not be null, because NormalizePersianText hands null back and
            // Regex.Replace inside NormalizeKey then throws ArgumentNullException. Blank text
            // yields an empty key, which matches no entry and gives null.
            string key = NormalizeKey(persianText);
            PersianPhraseMatch match;
            // The whole normalized text must equal a key, ignoring case. An idiom with an extra
            // word before or after it, such as "دمت گرم" followed by a name, is not found and null
            // is returned.
            if (!DirectPhrases.TryGetValue(key, out match))
                return null;

            // This check runs after the lookup. Any language other than en or de, including null,
            // returns null even for a known idiom, so null means either an unknown phrase or an
            // unsupported target.
            if (!string.Equals(targetLang, "en", StringComparison.OrdinalIgnoreCase) && !string.Equals(targetLang, "de", StringComparison.OrdinalIgnoreCase))
                return null;

            // Once the check above has passed, any value that is not "de" in some letter case can
            // only be "en", so English is the default branch.
            bool isGerman = string.Equals(targetLang, "de", StringComparison.OrdinalIgnoreCase);
            string natural = isGerman ? match.GermanNatural : match.EnglishNatural;
            string casual = isGerman ? match.GermanCasual : match.EnglishCasual;
            string formal = isGerman ? match.GermanFormal : match.EnglishFormal;

            // The natural rendering is the default. Only "Casual" or "Formal", in any letter case,
            // change it, so a null, empty or unknown tone gives the natural text.
            string chosen = natural;
            if (string.Equals(tone, "Casual", StringComparison.OrdinalIgnoreCase))
                chosen = casual;
            else if (string.Equals(tone, "Formal", StringComparison.OrdinalIgnoreCase))
                chosen = formal;

            // EffectiveTargetLang is lowercased, so "DE" comes back as "de". targetLang cannot be
            // null at this point because the language check returned early for null.
            var result = new TranslationResult
            {
                Success = true,
                TranslatedText = chosen,
                DetectedSourceLang = "fa",
                EffectiveTargetLang = targetLang.ToLowerInvariant(),
                EngineUsed = "Persian Smart Engine",
                GrammarNote = match.Note
            };

            // Alternatives hold the renderings not chosen, in natural, casual, formal order. For
            // example, "عالیه" to English with tone Casual chooses "Awesome!" and then adds
            // "That's great!" and "That is wonderful.".
            if (!string.Equals(natural, chosen, StringComparison.OrdinalIgnoreCase))
                result.Alternatives.Add(natural);
            // Casual is skipped when it equals the chosen text, ignoring case, or when the same
            // string was already added as the natural alternative.
            if (!string.Equals(casual, chosen, StringComparison.OrdinalIgnoreCase) && !result.Alternatives.Contains(casual))
                result.Alternatives.Add(casual);
            // Formal follows the same two tests. If all three renderings were equal, Alternatives
            // would get nothing from this method.
            if (!string.Equals(formal, chosen, StringComparison.OrdinalIgnoreCase) && !result.Alternatives.Contains(formal))
                result.Alternatives.Add(formal);

            // Success is set to true on every path that builds a result. Every miss, whether for
            // phrase or language, is signalled by returning null instead.
            return result;
        }

        /// <summary>
        /// Rewrites colloquial Persian into standard written Persian before machine translation.
        /// </summary>
        public static string PreparePersianForMachineTranslation(string text, string tone)
        {
            // Normalization runs first so that rule patterns, written with Persian letters and
            // single spaces, can match input typed with Arabic letter variants or doubled spaces.
            string processed = NormalizePersianText(text);
            // Null, empty or blank text is returned as NormalizePersianText gave it, and none of
            // the rules run.
            if (string.IsNullOrWhiteSpace(processed))
                return processed;

            // Edge Case: Persian word 'چشم' colliding with English Eye
            {
                // Preemptive: convert standalone/prefix 'چشم' to 'حتماً' to prevent a literal "eye" translation
                if (Regex.IsMatch(processed, @"^چشم([\s،,]|$)")) {
                    // Only a leading "چشم" that stands alone or is followed by whitespace or a
                    // comma is replaced, and $1 puts that separator back. So "چشم، الان میام"
                    // begins "حتماً، با کمال میل،" before the colloquial rules rewrite "الان" and
                    // "میام". The inserted "حتماً" ends in a tanween, which the "حتما" rule does
                    // not accept as a word end, so it is not rewritten again.
                    processed = Regex.Replace(processed, @"^چشم([\s،,]|$)", "حتماً، با کمال میل$1");
                }
            }

            // 1. Colloquial & Slang Replacements
            for (int i = 0; i < ColloquialReplacements.Count; i++)
            {
                // Rules run in list order and each one works on the output of those before it, so
                // longer phrases must come before their shorter parts. "فدات شم" comes before
                // "فدات" because a following space counts as a word end, and "فدات" alone would
                // leave "شم" behind; likewise "خیلی باحاله" comes before "باحاله". A rewrite can
                // also feed a later rule or the Formal pass, as "یه لحظه وایسا" becomes "یک لحظه
                // صبر کن".
                var rule = ColloquialReplacements[i];
                string pattern = rule.Key;
                string replacement = rule.Value;
                // The ordinal substring test is a quick filter that skips building a regex when
                // the pattern is absent. A hit is only a candidate; the boundary regexes below
                // decide whether anything changes.
                if (processed.IndexOf(pattern, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // Patterns ending in a space, such as "یه " or "برام ", already carry their
                    // own trailing boundary, so only a leading boundary is required. Their
                    // replacements also end in a space, so "برام یه چای" becomes "برام یک چای" and
                    // then "برای من یک چای".
                    if (pattern.EndsWith(" ")) {
                        // The leading boundary, either start of text or a separator, is part of
                        // the match, so $1 writes it back. Regex.Escape keeps every pattern
                        // character literal.
                        processed = Regex.Replace(processed, @"(^|[\s،,.!?؟])" + Regex.Escape(pattern), "$1" + replacement);
                    } else {
                        // The lookahead requires end of text, whitespace or punctuation without
                        // consuming it, so that separator can still serve as the leading boundary
                        // of the next match. It also keeps "بدم" from matching the start of a
                        // longer word such as "بدمزه". ZWNJ is not in either boundary set. A rewrite
                        // that extends its pattern, as "چه خبر" to "چه خبر است", skips text that
                        // already has the extension.
                        processed = Regex.Replace(processed, @"(^|[\s،,.!?؟])" + Regex.Escape(pattern) + @"(?=$|[\s،,.!?؟])" + (replacement.StartsWith(pattern) ? "(?!" + Regex.Escape(replacement.Substring(pattern.Length)) + ")" : ""), "$1" + replacement);
                    }
                }
            }

            // 2. Prefix Joining with ZWNJ (e.g. 'می خواهم' -> 'می‌خواهم')
            processed = Regex.Replace(processed, @"(^|\s)(ن?می)\s+([\u0600-\u06FF]{2,})", "$1$2\u200C$3");

            // 3. Formal Translation Modifications if target tone is Formal
            if (string.Equals(tone, "Formal", StringComparison.OrdinalIgnoreCase))
            {
                for (int i = 0; i < FormalReplacements.Count; i++)
                {
                    var rule = FormalReplacements[i];
                    string pattern = rule.Key;
                    string replacement = FormalReplacements[i].Value;
                    // Whole words only, with the same boundaries as the colloquial rules, applied
                    // in list order so later rules see earlier output. For example, "یک لحظه صبر
                    // کن" becomes "یک لحظه لطفاً صبر بفرمایید", while "ممنونم" stays as it is.
                    processed = Regex.Replace(processed, @"(^|[\s،,.!?؟])" + Regex.Escape(pattern) + (pattern.EndsWith(" ") ? "" : @"(?=$|[\s،,.!?؟])"), "$1" + replacement);
                }
            }

            // Cleanup multiple spaces
            processed = Regex.Replace(processed, @"[ \t]{2,}", " ").Trim();

            // The returned text has been re-trimmed, has single spaces between words and keeps the
            // ZWNJs added above. Null comes back only for null input.
            return processed;
        }

        /// <summary>
        /// Checks if the incoming Persian text is a simple phrase/noun/idiom candidate
        /// that deserves an instantaneous local dictionary bypass.
        /// </summary>
        public static bool IsSimpleNounPhraseCandidate(string text)
        {
            // Null, empty or blank text is never a candidate.
            if (string.IsNullOrWhiteSpace(text))
                return false;

            // The 28-character limit below is measured after trimming and collapsing spaces, so
            // padding does not count. ZWNJ and diacritic marks do count as characters.
            string normalized = NormalizePersianText(text);

            // Check word & character count limits
            if (normalized.Length > 28)
                return false;

            // Check for presence of question marks or sentence punctuation (indicates a real sentence)
            if (normalized.Contains("؟") || normalized.Contains("?") || normalized.Contains("!") || normalized.Contains("،") || normalized.Contains("."))
                return false;

            string[] words = normalized.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            return words.Length >= 1 && words.Length <= 2; // E.g. "لیوان", "سلام خوبی", "تشکر می‌کنم"
        }
    }
}
