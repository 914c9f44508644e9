/*
 * Translates text keys into interface strings for three languages and keeps the thread's culture
 * in line with the chosen language. A static ResourceManager is created once, in the static
 * constructor, over the executing assembly. Lookups try it first, using a culture built from the
 * current language. When it gives null, an empty string or the key itself, the lookup falls back
 * to an in-code dictionary keyed first by text key and then by Language, and finally to the key.
 * The current language is shared static state: setting it also replaces CurrentCulture and
 * CurrentUICulture. SetLanguageFromSystem picks it from the two-letter name of the current
 * culture. Both lookup overloads catch exceptions raised in their bodies and return a string
 * instead.
 */
using System;
using System.Collections.Generic;
using System.Resources;
using System.Globalization;
using App.Resources;

namespace ModbusScanner
{
    /// <summary>
    /// Interface languages, in the order of the language combo box items.
    /// </summary>
    public enum Language
    {
        /// <summary>
        /// Zero is also default(Language), and the static field below starts at this value.
        /// GetCulture and the CurrentLanguage setter reach it through their discard arm rather than
        /// a named one.
        /// </summary>
        Chinese = 0,
        /// <summary>
        /// The explicit numbers fix the order the summary refers to. An integer cast to Language
        /// depends on these values, so renumbering changes which language it selects.
        /// </summary>
        English = 1,
        /// <summary>
        /// Any integer outside 0..2 cast to Language still compiles. The culture switches send it
        /// to the discard arm, which gives the same culture as Chinese. In the dictionary step,
        /// dict.TryGetValue then fails, so GetString returns the key itself.
        /// </summary>
        Russian = 2
    }

    /// <summary>
    /// 语言管理器 - 管理应用程序的多语言支持（使用嵌入字典）
    /// </summary>
    public static class LocalizationManager
    {
        /// <summary>
        /// Assigned only in the static constructor. The ?. calls in both GetString overloads make a
        /// null manager behave like a missing resource, which sends the lookup to the dictionary.
        /// </summary>
        private static readonly ResourceManager? _resourceManager;
        /// <summary>
        /// Only the field starts at Chinese. The thread culture is not touched until the
        /// CurrentLanguage setter runs. Until then, resource lookups use GetCulture's culture for
        /// Chinese while formatting still follows the system culture.
        /// </summary>
        private static Language _currentLanguage = Language.Chinese;
        
        // 嵌入的多语言字典
        private static readonly Dictionary<string, Dictionary<Language, string>> _localDictionary = new()
        {
            [StringTable.GetString67()] = new() { [Language.Chinese] = StringTable.GetString240(), [Language.English] = StringTable.GetString241(), [Language.Russian] = StringTable.GetString242() },
            [StringTable.GetString71()] = new() { [Language.Chinese] = StringTable.GetString118(), [Language.English] = StringTable.GetString121(), [Language.Russian] = StringTable.GetString133() },
            [StringTable.GetString74()] = new() { [Language.Chinese] = StringTable.GetString119(), [Language.English] = StringTable.GetString74(), [Language.Russian] = StringTable.GetString137() },
            [StringTable.GetString243()] = new() { [Language.Chinese] = StringTable.GetString82(), [Language.English] = StringTable.GetString123(), [Language.Russian] = StringTable.GetString135() },
            [StringTable.GetString244()] = new() { [Language.Chinese] = StringTable.GetString84(), [Language.English] = StringTable.GetString124(), [Language.Russian] = StringTable.GetString136() },
            [StringTable.GetString127()] = new() { [Language.Chinese] = StringTable.GetString87(), [Language.English] = StringTable.GetString127(), [Language.Russian] = StringTable.GetString140() },
            [StringTable.GetString245()] = new() { [Language.Chinese] = StringTable.GetString89(), [Language.English] = StringTable.GetString129(), [Language.Russian] = StringTable.GetString142() },
            [StringTable.GetString246()] = new() { [Language.Chinese] = StringTable.GetString92(), [Language.English] = StringTable.GetString130(), [Language.Russian] = StringTable.GetString143() },
            [StringTable.GetString247()] = new() { [Language.Chinese] = StringTable.GetString101(), [Language.English] = StringTable.GetString128(), [Language.Russian] = StringTable.GetString141() },
            [StringTable.GetString248()] = new() { [Language.Chinese] = StringTable.GetString249(), [Language.English] = StringTable.GetString250(), [Language.Russian] = StringTable.GetString251() },
            [StringTable.GetString252()] = new() { [Language.Chinese] = StringTable.GetString155(), [Language.English] = StringTable.GetString156(), [Language.Russian] = StringTable.GetString157() },
            [StringTable.GetString62()] = new() { [Language.Chinese] = StringTable.GetString253(), [Language.English] = StringTable.GetString62(), [Language.Russian] = StringTable.GetString254() },
            [StringTable.GetString255()] = new() { [Language.Chinese] = StringTable.GetString256(), [Language.English] = StringTable.GetString257(), [Language.Russian] = StringTable.GetString258() },
            [StringTable.GetString259()] = new() { [Language.Chinese] = StringTable.GetString76(), [Language.English] = StringTable.GetString122(), [Language.Russian] = StringTable.GetString134() },
            [StringTable.GetString260()] = new() { [Language.Chinese] = StringTable.GetString114(), [Language.English] = StringTable.GetString114(), [Language.Russian] = StringTable.GetString114() },
            [StringTable.GetString115()] = new() { [Language.Chinese] = StringTable.GetString115(), [Language.English] = StringTable.GetString115(), [Language.Russian] = StringTable.GetString115() },
            [StringTable.GetString261()] = new() { [Language.Chinese] = StringTable.GetString116(), [Language.English] = StringTable.GetString116(), [Language.Russian] = StringTable.GetString116() },
            [StringTable.GetString237()] = new() { [Language.Chinese] = StringTable.GetString262(), [Language.English] = StringTable.GetString263(), [Language.Russian] = StringTable.GetString264() },
            [StringTable.GetString238()] = new() { [Language.Chinese] = StringTable.GetString265(), [Language.English] = StringTable.GetString266(), [Language.Russian] = StringTable.GetString267() },
            [StringTable.GetString239()] = new() { [Language.Chinese] = StringTable.GetString268(), [Language.English] = StringTable.GetString269(), [Language.Russian] = StringTable.GetString270() },
            [StringTable.GetString11()] = new() { [Language.Chinese] = StringTable.GetString271(), [Language.English] = StringTable.GetString11(), [Language.Russian] = StringTable.GetString272() },
            [StringTable.GetString59()] = new() { [Language.Chinese] = StringTable.GetString273(), [Language.English] = StringTable.GetString274(), [Language.Russian] = StringTable.GetString275() },
            [StringTable.GetString62()] = new() { [Language.Chinese] = StringTable.GetString253(), [Language.English] = StringTable.GetString62(), [Language.Russian] = StringTable.GetString254() },
            [StringTable.GetString63()] = new() { [Language.Chinese] = StringTable.GetString276(), [Language.English] = StringTable.GetString277(), [Language.Russian] = StringTable.GetString278() },
            [StringTable.GetString104()] = new() { [Language.Chinese] = StringTable.GetString279(), [Language.English] = StringTable.GetString280(), [Language.Russian] = StringTable.GetString281() },
            [StringTable.GetString282()] = new() { [Language.Chinese] = StringTable.GetString283(), [Language.English] = StringTable.GetString284(), [Language.Russian] = StringTable.GetString285() },
            [StringTable.GetString188()] = new() { [Language.Chinese] = StringTable.GetString286(), [Language.English] = StringTable.GetString287(), [Language.Russian] = StringTable.GetString288() },
            [StringTable.GetString190()] = new() { [Language.Chinese] = StringTable.GetString289(), [Language.English] = StringTable.GetString290(), [Language.Russian] = StringTable.GetString291() },
            [StringTable.GetString192()] = new() { [Language.Chinese] = StringTable.GetString292(), [Language.English] = StringTable.GetString293(), [Language.Russian] = StringTable.GetString294() },
            [StringTable.GetString193()] = new() { [Language.Chinese] = StringTable.GetString295(), [Language.English] = StringTable.GetString296(), [Language.Russian] = StringTable.GetString297() },
            [StringTable.GetString194()] = new() { [Language.Chinese] = StringTable.GetString298(), [Language.English] = StringTable.GetString299(), [Language.Russian] = StringTable.GetString300() },
            [StringTable.GetString195()] = new() { [Language.Chinese] = StringTable.GetString301(), [Language.English] = StringTable.GetString302(), [Language.Russian] = StringTable.GetString303() },
            [StringTable.GetString167()] = new() { [Language.Chinese] = StringTable.GetString304(), [Language.English] = StringTable.GetString305(), [Language.Russian] = StringTable.GetString306() },
            [StringTable.GetString205()] = new() { [Language.Chinese] = StringTable.GetString307(), [Language.English] = StringTable.GetString308(), [Language.Russian] = StringTable.GetString309() },
            [StringTable.GetString209()] = new() { [Language.Chinese] = StringTable.GetString310(), [Language.English] = StringTable.GetString311(), [Language.Russian] = StringTable.GetString312() },
            [StringTable.GetString210()] = new() { [Language.Chinese] = StringTable.GetString313(), [Language.English] = StringTable.GetString314(), [Language.Russian] = StringTable.GetString315() },
            [StringTable.GetString211()] = new() { [Language.Chinese] = StringTable.GetString316(), [Language.English] = StringTable.GetString317(), [Language.Russian] = StringTable.GetString318() },
            [StringTable.GetString212()] = new() { [Language.Chinese] = StringTable.GetString319(), [Language.English] = StringTable.GetString320(), [Language.Russian] = StringTable.GetString321() },
            [StringTable.GetString197()] = new() { [Language.Chinese] = StringTable.GetString322(), [Language.English] = StringTable.GetString323(), [Language.Russian] = StringTable.GetString324() },
            [StringTable.GetString198()] = new() { [Language.Chinese] = StringTable.GetString325(), [Language.English] = StringTable.GetString326(), [Language.Russian] = StringTable.GetString327() },
            [StringTable.GetString199()] = new() { [Language.Chinese] = StringTable.GetString328(), [Language.English] = StringTable.GetString329(), [Language.Russian] = StringTable.GetString330() },
            [StringTable.GetString200()] = new() { [Language.Chinese] = StringTable.GetString331(), [Language.English] = StringTable.GetString332(), [Language.Russian] = StringTable.GetString333() },
            [StringTable.GetString201()] = new() { [Language.Chinese] = StringTable.GetString334(), [Language.English] = StringTable.GetString335(), [Language.Russian] = StringTable.GetString336() },
            [StringTable.GetString206()] = new() { [Language.Chinese] = StringTable.GetString337(), [Language.English] = StringTable.GetString338(), [Language.Russian] = StringTable.GetString339() },
            [StringTable.GetString207()] = new() { [Language.Chinese] = StringTable.GetString340(), [Language.English] = StringTable.GetString341(), [Language.Russian] = StringTable.GetString342() },
            [StringTable.GetString343()] = new() { [Language.Chinese] = StringTable.GetString344(), [Language.English] = StringTable.GetString345(), [Language.Russian] = StringTable.GetString346() },
            [StringTable.GetString347()] = new() { [Language.Chinese] = StringTable.GetString348(), [Language.English] = StringTable.GetString349(), [Language.Russian] = StringTable.GetString350() },
            [StringTable.GetString351()] = new() { [Language.Chinese] = StringTable.GetString352(), [Language.English] = StringTable.GetString353(), [Language.Russian] = StringTable.GetString354() },
            [StringTable.GetString184()] = new() { [Language.Chinese] = StringTable.GetString355(), [Language.English] = StringTable.GetString356(), [Language.Russian] = StringTable.GetString357() },
            [StringTable.GetString358()] = new() { [Language.Chinese] = StringTable.GetString359(), [Language.English] = StringTable.GetString360(), [Language.Russian] = StringTable.GetString361() },
            [StringTable.GetString228()] = new() { [Language.Chinese] = StringTable.GetString362(), [Language.English] = StringTable.GetString363(), [Language.Russian] = StringTable.GetString364() },
            [StringTable.GetString229()] = new() { [Language.Chinese] = StringTable.GetString365(), [Language.English] = StringTable.GetString366(), [Language.Russian] = StringTable.GetString367() },
            [StringTable.GetString230()] = new() { [Language.Chinese] = StringTable.GetString340(), [Language.English] = StringTable.GetString341(), [Language.Russian] = StringTable.GetString342() },
            [StringTable.GetString368()] = new() { [Language.Chinese] = StringTable.GetString369(), [Language.English] = StringTable.GetString370(), [Language.Russian] = StringTable.GetString371() },
            [StringTable.GetString372()] = new() { [Language.Chinese] = StringTable.GetString373(), [Language.English] = StringTable.GetString374(), [Language.Russian] = StringTable.GetString375() },
            [StringTable.GetString376()] = new() { [Language.Chinese] = StringTable.GetString377(), [Language.English] = StringTable.GetString378(), [Language.Russian] = StringTable.GetString379() },
            [StringTable.GetString216()] = new() { [Language.Chinese] = StringTable.GetString380(), [Language.English] = StringTable.GetString381(), [Language.Russian] = StringTable.GetString382() },
            [StringTable.GetString383()] = new() { [Language.Chinese] = StringTable.GetString384(), [Language.English] = StringTable.GetString385(), [Language.Russian] = StringTable.GetString386() },
            [StringTable.GetString387()] = new() { [Language.Chinese] = StringTable.GetString388(), [Language.English] = StringTable.GetString389(), [Language.Russian] = StringTable.GetString390() },
            [StringTable.GetString391()] = new() { [Language.Chinese] = StringTable.GetString392(), [Language.English] = StringTable.GetString393(), [Language.Russian] = StringTable.GetString394() },
            [StringTable.GetString395()] = new() { [Language.Chinese] = StringTable.GetString396(), [Language.English] = StringTable.GetString397(), [Language.Russian] = StringTable.GetString398() },
            [StringTable.GetString215()] = new() { [Language.Chinese] = StringTable.GetString399(), [Language.English] = StringTable.GetString400(), [Language.Russian] = StringTable.GetString401() },
            [StringTable.GetString402()] = new() { [Language.Chinese] = StringTable.GetString403(), [Language.English] = StringTable.GetString404(), [Language.Russian] = StringTable.GetString405() },
            [StringTable.GetString406()] = new() { [Language.Chinese] = StringTable.GetString407(), [Language.English] = StringTable.GetString408(), [Language.Russian] = StringTable.GetString409() },
            [StringTable.GetString158()] = new() { [Language.Chinese] = StringTable.GetString410(), [Language.English] = StringTable.GetString411(), [Language.Russian] = StringTable.GetString412() },
            [StringTable.GetString159()] = new() { [Language.Chinese] = StringTable.GetString413(), [Language.English] = StringTable.GetString414(), [Language.Russian] = StringTable.GetString415() },
            [StringTable.GetString160()] = new() { [Language.Chinese] = StringTable.GetString416(), [Language.English] = StringTable.GetString417(), [Language.Russian] = StringTable.GetString418() },
            [StringTable.GetString419()] = new() { [Language.Chinese] = StringTable.GetString420(), [Language.English] = StringTable.GetString419(), [Language.Russian] = StringTable.GetString421() },
            [StringTable.GetString422()] = new() { [Language.Chinese] = StringTable.GetString423(), [Language.English] = StringTable.GetString422(), [Language.Russian] = StringTable.GetString424() },
            [StringTable.GetString69()] = new() { [Language.Chinese] = StringTable.GetString425(), [Language.English] = StringTable.GetString425(), [Language.Russian] = StringTable.GetString425() },
            [StringTable.GetString426()] = new() { [Language.Chinese] = StringTable.GetString427(), [Language.English] = StringTable.GetString428(), [Language.Russian] = StringTable.GetString429() },
            [StringTable.GetString214()] = new() { [Language.Chinese] = StringTable.GetString430(), [Language.English] = StringTable.GetString431(), [Language.Russian] = StringTable.GetString432() },
            [StringTable.GetString433()] = new() { [Language.Chinese] = StringTable.GetString434(), [Language.English] = StringTable.GetString435(), [Language.Russian] = StringTable.GetString436() },
            [StringTable.GetString217()] = new() { [Language.Chinese] = StringTable.GetString437(), [Language.English] = StringTable.GetString438(), [Language.Russian] = StringTable.GetString439() },
            [StringTable.GetString218()] = new() { [Language.Chinese] = StringTable.GetString440(), [Language.English] = StringTable.GetString441(), [Language.Russian] = StringTable.GetString442() },
            [StringTable.GetString219()] = new() { [Language.Chinese] = StringTable.GetString443(), [Language.English] = StringTable.GetString444(), [Language.Russian] = StringTable.GetString445() },
            [StringTable.GetString220()] = new() { [Language.Chinese] = StringTable.GetString446(), [Language.English] = StringTable.GetString447(), [Language.Russian] = StringTable.GetString448() },
            [StringTable.GetString221()] = new() { [Language.Chinese] = StringTable.GetString449(), [Language.English] = StringTable.GetString450(), [Language.Russian] = StringTable.GetString451() },
            [StringTable.GetString222()] = new() { [Language.Chinese] = StringTable.GetString452(), [Language.English] = StringTable.GetString453(), [Language.Russian] = StringTable.GetString454() },
            [StringTable.GetString223()] = new() { [Language.Chinese] = StringTable.GetString455(), [Language.English] = StringTable.GetString456(), [Language.Russian] = StringTable.GetString457() },
            [StringTable.GetString224()] = new() { [Language.Chinese] = StringTable.GetString458(), [Language.English] = StringTable.GetString459(), [Language.Russian] = StringTable.GetString460() },
            [StringTable.GetString225()] = new() { [Language.Chinese] = StringTable.GetString461(), [Language.English] = StringTable.GetString462(), [Language.Russian] = StringTable.GetString463() },
            [StringTable.GetString174()] = new() { [Language.Chinese] = StringTable.GetString464(), [Language.English] = StringTable.GetString465(), [Language.Russian] = StringTable.GetString466() },
            [StringTable.GetString175()] = new() { [Language.Chinese] = StringTable.GetString467(), [Language.English] = StringTable.GetString468(), [Language.Russian] = StringTable.GetString469() },
            [StringTable.GetString176()] = new() { [Language.Chinese] = StringTable.GetString470(), [Language.English] = StringTable.GetString471(), [Language.Russian] = StringTable.GetString472() },
            [StringTable.GetString177()] = new() { [Language.Chinese] = StringTable.GetString473(), [Language.English] = StringTable.GetString474(), [Language.Russian] = StringTable.GetString475() },
            [StringTable.GetString178()] = new() { [Language.Chinese] = StringTable.GetString476(), [Language.English] = StringTable.GetString477(), [Language.Russian] = StringTable.GetString478() },
            [StringTable.GetString179()] = new() { [Language.Chinese] = StringTable.GetString479(), [Language.English] = StringTable.GetString480(), [Language.Russian] = StringTable.GetString481() },
            [StringTable.GetString180()] = new() { [Language.Chinese] = StringTable.GetString482(), [Language.English] = StringTable.GetString483(), [Language.Russian] = StringTable.GetString484() },
            [StringTable.GetString181()] = new() { [Language.Chinese] = StringTable.GetString485(), [Language.English] = StringTable.GetString486(), [Language.Russian] = StringTable.GetString487() },
            [StringTable.GetString182()] = new() { [Language.Chinese] = StringTable.GetString488(), [Language.English] = StringTable.GetString489(), [Language.Russian] = StringTable.GetString490() },
            [StringTable.GetString161()] = new() { [Language.Chinese] = StringTable.GetString491(), [Language.English] = StringTable.GetString492(), [Language.Russian] = StringTable.GetString493() },
            [StringTable.GetString162()] = new() { [Language.Chinese] = StringTable.GetString494(), [Language.English] = StringTable.GetString495(), [Language.Russian] = StringTable.GetString496() },
            [StringTable.GetString164()] = new() { [Language.Chinese] = StringTable.GetString497(), [Language.English] = StringTable.GetString498(), [Language.Russian] = StringTable.GetString499() },
            [StringTable.GetString170()] = new() { [Language.Chinese] = StringTable.GetString500(), [Language.English] = StringTable.GetString501(), [Language.Russian] = StringTable.GetString502() },
            [StringTable.GetString171()] = new() { [Language.Chinese] = StringTable.GetString503(), [Language.English] = StringTable.GetString504(), [Language.Russian] = StringTable.GetString505() },
            [StringTable.GetString172()] = new() { [Language.Chinese] = StringTable.GetString506(), [Language.English] = StringTable.GetString507(), [Language.Russian] = StringTable.GetString508() },
            [StringTable.GetString227()] = new() { [Language.Chinese] = StringTable.GetString509(), [Language.English] = StringTable.GetString227(), [Language.Russian] = StringTable.GetString510() },
            [StringTable.GetString147()] = new() { [Language.Chinese] = StringTable.GetString103(), [Language.English] = StringTable.GetString511(), [Language.Russian] = StringTable.GetString512() },
            [StringTable.GetString145()] = new() { [Language.Chinese] = StringTable.GetString513(), [Language.English] = StringTable.GetString514(), [Language.Russian] = StringTable.GetString515() },
            [StringTable.GetString146()] = new() { [Language.Chinese] = StringTable.GetString516(), [Language.English] = StringTable.GetString517(), [Language.Russian] = StringTable.GetString518() },
            [StringTable.GetString148()] = new() { [Language.Chinese] = StringTable.GetString519(), [Language.English] = StringTable.GetString33(), [Language.Russian] = StringTable.GetString520() },
            [StringTable.GetString186()] = new() { [Language.Chinese] = StringTable.GetString521(), [Language.English] = StringTable.GetString522(), [Language.Russian] = StringTable.GetString523() },
            [StringTable.GetString185()] = new() { [Language.Chinese] = StringTable.GetString524(), [Language.English] = StringTable.GetString525(), [Language.Russian] = StringTable.GetString526() },
            [StringTable.GetString66()] = new() { [Language.Chinese] = StringTable.GetString527(), [Language.English] = StringTable.GetString528(), [Language.Russian] = StringTable.GetString529() },
            [StringTable.GetString65()] = new() { [Language.Chinese] = StringTable.GetString530(), [Language.English] = StringTable.GetString531(), [Language.Russian] = StringTable.GetString532() },
            [StringTable.GetString5()] = new() { [Language.Chinese] = StringTable.GetString533(), [Language.English] = StringTable.GetString534(), [Language.Russian] = StringTable.GetString535() },
            [StringTable.GetString6()] = new() { [Language.Chinese] = StringTable.GetString536(), [Language.English] = StringTable.GetString537(), [Language.Russian] = StringTable.GetString538() },
            [StringTable.GetString7()] = new() { [Language.Chinese] = StringTable.GetString539(), [Language.English] = StringTable.GetString540(), [Language.Russian] = StringTable.GetString138() },
            [StringTable.GetString14()] = new() { [Language.Chinese] = StringTable.GetString541(), [Language.English] = StringTable.GetString542(), [Language.Russian] = StringTable.GetString543() },
            [StringTable.GetString8()] = new() { [Language.Chinese] = StringTable.GetString544(), [Language.English] = StringTable.GetString545(), [Language.Russian] = StringTable.GetString546() },
            [StringTable.GetString9()] = new() { [Language.Chinese] = StringTable.GetString547(), [Language.English] = StringTable.GetString548(), [Language.Russian] = StringTable.GetString549() },
            [StringTable.GetString550()] = new() { [Language.Chinese] = StringTable.GetString551(), [Language.English] = StringTable.GetString552(), [Language.Russian] = StringTable.GetString553() },
            [StringTable.GetString10()] = new() { [Language.Chinese] = StringTable.GetString554(), [Language.English] = StringTable.GetString555(), [Language.Russian] = StringTable.GetString556() },
            [StringTable.GetString557()] = new() { [Language.Chinese] = StringTable.GetString558(), [Language.English] = StringTable.GetString559(), [Language.Russian] = StringTable.GetString560() },
            [StringTable.GetString52()] = new() { [Language.Chinese] = StringTable.GetString561(), [Language.English] = StringTable.GetString562(), [Language.Russian] = StringTable.GetString563() },
            [StringTable.GetString564()] = new() { [Language.Chinese] = StringTable.GetString565(), [Language.English] = StringTable.GetString566(), [Language.Russian] = StringTable.GetString567() },
            [StringTable.GetString12()] = new() { [Language.Chinese] = StringTable.GetString568(), [Language.English] = StringTable.GetString569(), [Language.Russian] = StringTable.GetString570() },
            [StringTable.GetString51()] = new() { [Language.Chinese] = StringTable.GetString571(), [Language.English] = StringTable.GetString572(), [Language.Russian] = StringTable.GetString573() },
            [StringTable.GetString574()] = new() { [Language.Chinese] = StringTable.GetString575(), [Language.English] = StringTable.GetString576(), [Language.Russian] = StringTable.GetString577() },
            [StringTable.GetString38()] = new() { [Language.Chinese] = StringTable.GetString578(), [Language.English] = StringTable.GetString579(), [Language.Russian] = StringTable.GetString580() },
            [StringTable.GetString48()] = new() { [Language.Chinese] = StringTable.GetString581(), [Language.English] = StringTable.GetString582(), [Language.Russian] = StringTable.GetString583() },
            [StringTable.GetString49()] = new() { [Language.Chinese] = StringTable.GetString584(), [Language.English] = StringTable.GetString585(), [Language.Russian] = StringTable.GetString586() },
            [StringTable.GetString50()] = new() { [Language.Chinese] = StringTable.GetString587(), [Language.English] = StringTable.GetString588(), [Language.Russian] = StringTable.GetString589() },
            [StringTable.GetString13()] = new() { [Language.Chinese] = StringTable.GetString590(), [Language.English] = StringTable.GetString591(), [Language.Russian] = StringTable.GetString592() },
        };

        /// <summary>
        /// Runs once, before the first use of any member. The field initializers run before this
        /// body, so the dictionary already exists when the manager is created. ResourceManager
        /// looks for resource sets only when a string is first requested, so a base name with no
        /// matching resources does not fail here. It surfaces later as
        /// MissingManifestResourceException inside GetString, where it is caught.
        /// </summary>
        static LocalizationManager()
        {
            // The base name comes from the string table. Resources are searched in the assembly
            // that holds this class, with satellite assemblies located relative to it by the
            // ResourceManager's usual rules.
            _resourceManager = new ResourceManager(StringTable.GetString593(), 
                System.Reflection.Assembly.GetExecutingAssembly());
        }

        /// <summary>
        /// 当前语言
        /// </summary>
        public static Language CurrentLanguage
        {
            // Returns the stored value only; reading it never changes any culture.
            get => _currentLanguage;
            // The setter changes process-visible state in two places: this class's field and the
            // calling thread's cultures. Both lookup overloads read the field directly on every
            // call.
            set
            {
                // Stored before the cultures are built, so a GetString call made right after
                // assignment already uses the new language in both the resource and dictionary
                // steps.
                _currentLanguage = value;
                // This mapping repeats GetCulture arm for arm. If one switch changes and the other
                // does not, resource lookups and the thread culture would refer to different
                // languages. A new CultureInfo is built on each assignment; an unknown culture
                // name would throw here, outside any catch.
                var culture = value switch
                {
                    Language.English => new CultureInfo(StringTable.GetString594()),
                    Language.Russian => new CultureInfo(StringTable.GetString595()),
                    _ => new CultureInfo(StringTable.GetString596())
                };
                
                // CurrentCulture governs number and date formatting, including the string.Format
                // call in the formatting overload. The assignment applies to the current thread
                // and its async flow, not to other threads already running.
                CultureInfo.CurrentCulture = culture;
                // CurrentUICulture is what a ResourceManager uses when no culture is passed. The
                // lookups here pass GetCulture explicitly, so this setting matters to other code
                // that reads resources without a culture.
                CultureInfo.CurrentUICulture = culture;
            }
        }

        /// <summary>
        /// 获取本地化字符串
        /// </summary>
        public static string GetString(string key)
        {
            // Catches anything thrown outside the inner resource try block, for example from the
            // dictionary lookups. In every failure case the caller gets the key back.
            try
            {
                // A null or empty key never reaches either lookup. It returns a fixed string-table
                // value instead, so the dictionary is never queried with a null key, which would
                // throw.
                if (string.IsNullOrEmpty(key))
                    return StringTable.GetString25();
                    
                // 优先使用 .NET 资源（resx）
                string? res = null;
                // ResourceManager.GetString returns null when the key is absent from every
                // resource set in the fallback chain. It throws MissingManifestResourceException
                // when no resources exist at all for the culture or the neutral culture. Both the
                // specific catch and the bare catch swallow the failure and leave res null, so the
                // dictionary gets its turn.
                try { res = _resourceManager?.GetString(key, GetCulture()); } 
                catch (MissingManifestResourceException) { } 
                catch { }

                // A resource whose value equals its key counts as a miss. For a key K whose resx
                // entry is just "K", the dictionary translation for the current language is used
                // instead of the echo.
                if (!string.IsNullOrEmpty(res) && res != key)
                    return res;

                // 回退到嵌入的多语言字典
                if (_localDictionary.TryGetValue(key, out var dict) &&
                    dict.TryGetValue(_currentLanguage, out var localized))
                {
                    // Reached only when both the key and the current language have an entry. If
                    // the key exists but the language is missing, as with an undefined enum value,
                    // control drops to returning the key.
                    return localized;
                }

                // 最后回退到 key 本身
                return key;
            }
            catch (Exception)
            {
                // 发生任何异常时，回退到 key 本身
                return key;
            }
        }

        /// <summary>
        /// Builds a fresh CultureInfo on every call, so each lookup allocates one. It reads the
        /// field rather than CultureInfo.CurrentUICulture, so other code that changes the thread
        /// culture does not affect which resources are chosen.
        /// </summary>
        private static CultureInfo GetCulture()
        {
            // The discard arm covers Chinese and any undefined Language value alike.
            return _currentLanguage switch
            {
                Language.English => new CultureInfo(StringTable.GetString594()),
                Language.Russian => new CultureInfo(StringTable.GetString595()),
                _ => new CultureInfo(StringTable.GetString596())
            };
        }

        /// <summary>
        /// 获取本地化字符串（带格式化参数）
        /// </summary>
        public static string GetString(string key, params object[] args)
        {
            // Follows the same three-step lookup as the single-argument overload, then feeds the
            // found text to string.Format. When nothing is found, the key is returned without
            // formatting, so the args are dropped.
            try
            {
                // The args are ignored here; the fixed string-table value is returned as is.
                if (string.IsNullOrEmpty(key))
                    return StringTable.GetString25();
                
                // Holds the resource text first and, on a miss, the dictionary text. Whichever
                // source wins becomes the format template.
                string? template = null;
                // Same resource step as the other overload: absent keys give null, and a missing
                // resource set is caught and left as null.
                try { template = _resourceManager?.GetString(key, GetCulture()); } 
                catch (MissingManifestResourceException) { } 
                catch { }

                // Uses the same miss test as the single-argument overload: null, empty, or equal
                // to the key. When the dictionary also has no entry for the key and language, the
                // method returns the key itself, unformatted.
                if (string.IsNullOrEmpty(template) || template == key)
                {
                    // 回退到嵌入字典
                    if (_localDictionary.TryGetValue(key, out var dict) && dict.TryGetValue(_currentLanguage, out var localized))
                    {
                        // The dictionary text becomes the template, so its placeholders must match
                        // the args the caller passes.
                        template = localized;
                    }
                    else
                    {
                        // 如果找不到模板，返回键本身
                        return key;
                    }
                }
                
                // Formatting runs in its own try, so a bad template or argument list still
                // produces readable text rather than the key.
                try
                {
                    // Uses CurrentCulture, which the CurrentLanguage setter controls. For a
                    // template "{0} of {1}" with args 3 and 10, the result is "3 of 10". With only
                    // one arg, "{1}" has no value, so FormatException is raised and the raw
                    // template is returned. A null args array throws ArgumentNullException and
                    // takes the same path.
                    return string.Format(template, args);
                }
                catch
                {
                    // 格式化失败时，返回模板本身
                    return template;
                }
            }
            catch (Exception)
            {
                // 发生任何异常时，返回键本身
                return key;
            }
        }

        /// <summary>
        /// 从系统设置加载语言偏好
        /// </summary>
        public static void SetLanguageFromSystem()
        {
            // 简化：默认中文，除非系统是俄语或英语
            var culture = CultureInfo.CurrentCulture;
            // ToLower uses the current culture's casing rules. The result is compared by ordinal
            // equality against two string-table values, and anything else falls to the Chinese
            // branch.
            var twoLetter = culture.TwoLetterISOLanguageName.ToLower();
            
            // Each branch assigns through the property, so the thread cultures are replaced too. A
            // later call therefore reads the culture chosen here rather than the original system
            // culture.
            if (twoLetter == StringTable.GetString597())
            {
                // Sets the English culture from the string table on the current thread, alongside
                // the field.
                CurrentLanguage = Language.English;
            }
            else if (twoLetter == StringTable.GetString598())
            {
                // Sets the Russian culture from the string table on the current thread, alongside
                // the field.
                CurrentLanguage = Language.Russian;
            }
            else
            {
                // Any other system language ends here. The thread culture is then replaced by the
                // one mapped to Chinese, even when the system used some other language.
                CurrentLanguage = Language.Chinese;
            }
        }
    }
}
