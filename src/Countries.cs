using System.Globalization;
using System.Text.RegularExpressions;

namespace Tonnel.Core;

/// <summary>Страны ISO 3166: русское название и точка внутри страны (столица) для карты.</summary>
public static class Countries
{
    public sealed class Info
    {
        public string Code { get; init; } = "";
        public string Name { get; init; } = "";
        public double Lon { get; init; }
        public double Lat { get; init; }
    }

    // код|русское название|английское (через / — другие написания)|долгота|широта
    private const string Table = """
        AD|Андорра|Andorra|1.52|42.51
        AE|ОАЭ|United Arab Emirates/UAE/Emirates|54.37|24.45
        AF|Афганистан|Afghanistan|69.18|34.53
        AG|Антигуа и Барбуда|Antigua and Barbuda|-61.85|17.12
        AI|Ангилья|Anguilla|-63.06|18.22
        AL|Албания|Albania|19.82|41.33
        AM|Армения|Armenia|44.51|40.18
        AO|Ангола|Angola|13.23|-8.84
        AQ|Антарктида|Antarctica|166.67|-77.85
        AR|Аргентина|Argentina|-58.38|-34.60
        AS|Американское Самоа|American Samoa|-170.70|-14.28
        AT|Австрия|Austria|16.37|48.21
        AU|Австралия|Australia|149.13|-35.28
        AW|Аруба|Aruba|-70.03|12.52
        AX|Аландские острова|Aland Islands|19.94|60.10
        AZ|Азербайджан|Azerbaijan|49.87|40.41
        BA|Босния и Герцеговина|Bosnia and Herzegovina/Bosnia|18.41|43.86
        BB|Барбадос|Barbados|-59.62|13.10
        BD|Бангладеш|Bangladesh|90.41|23.81
        BE|Бельгия|Belgium|4.35|50.85
        BF|Буркина-Фасо|Burkina Faso|-1.53|12.37
        BG|Болгария|Bulgaria|23.32|42.70
        BH|Бахрейн|Bahrain|50.59|26.23
        BI|Бурунди|Burundi|29.92|-3.43
        BJ|Бенин|Benin|2.63|6.50
        BL|Сен-Бартелеми|Saint Barthelemy|-62.85|17.90
        BM|Бермуды|Bermuda|-64.78|32.29
        BN|Бруней|Brunei|114.94|4.90
        BO|Боливия|Bolivia|-68.15|-16.50
        BQ|Бонэйр, Синт-Эстатиус и Саба|Bonaire|-68.27|12.15
        BR|Бразилия|Brazil|-47.88|-15.79
        BS|Багамы|Bahamas|-77.35|25.05
        BT|Бутан|Bhutan|89.64|27.47
        BV|Остров Буве|Bouvet Island|3.41|-54.42
        BW|Ботсвана|Botswana|25.91|-24.65
        BY|Беларусь|Belarus|27.56|53.90
        BZ|Белиз|Belize|-88.76|17.25
        CA|Канада|Canada|-75.70|45.42
        CC|Кокосовые острова|Cocos Islands|96.83|-12.19
        CD|ДР Конго|DR Congo|15.27|-4.33
        CF|ЦАР|Central African Republic|18.56|4.39
        CG|Республика Конго|Congo|15.28|-4.27
        CH|Швейцария|Switzerland|7.45|46.95
        CI|Кот-д’Ивуар|Ivory Coast|-5.28|6.82
        CK|Острова Кука|Cook Islands|-159.78|-21.21
        CL|Чили|Chile|-70.67|-33.45
        CM|Камерун|Cameroon|11.50|3.87
        CN|Китай|China|116.41|39.90
        CO|Колумбия|Colombia|-74.07|4.71
        CR|Коста-Рика|Costa Rica|-84.09|9.93
        CU|Куба|Cuba|-82.37|23.11
        CV|Кабо-Верде|Cape Verde|-23.51|14.93
        CW|Кюрасао|Curacao|-68.93|12.11
        CX|Остров Рождества|Christmas Island|105.68|-10.42
        CY|Кипр|Cyprus|33.38|35.17
        CZ|Чехия|Czechia/Czech Republic|14.42|50.08
        DE|Германия|Germany|13.40|52.52
        DJ|Джибути|Djibouti|43.15|11.59
        DK|Дания|Denmark|12.57|55.68
        DM|Доминика|Dominica|-61.39|15.30
        DO|Доминиканская Республика|Dominican Republic|-69.93|18.49
        DZ|Алжир|Algeria|3.06|36.75
        EC|Эквадор|Ecuador|-78.47|-0.18
        EE|Эстония|Estonia|24.75|59.44
        EG|Египет|Egypt|31.24|30.04
        EH|Западная Сахара|Western Sahara|-13.20|27.15
        ER|Эритрея|Eritrea|38.93|15.32
        ES|Испания|Spain|-3.70|40.42
        ET|Эфиопия|Ethiopia|38.75|9.03
        FI|Финляндия|Finland|24.94|60.17
        FJ|Фиджи|Fiji|178.44|-18.14
        FK|Фолклендские острова|Falkland Islands|-57.85|-51.70
        FM|Микронезия|Micronesia|158.16|6.92
        FO|Фарерские острова|Faroe Islands|-6.77|62.01
        FR|Франция|France|2.35|48.86
        GA|Габон|Gabon|9.45|0.39
        GB|Великобритания|United Kingdom/UK/Great Britain/England|-0.13|51.51
        GD|Гренада|Grenada|-61.75|12.06
        GE|Грузия|Georgia|44.79|41.72
        GF|Французская Гвиана|French Guiana|-52.33|4.92
        GG|Гернси|Guernsey|-2.54|49.45
        GH|Гана|Ghana|-0.19|5.60
        GI|Гибралтар|Gibraltar|-5.35|36.14
        GL|Гренландия|Greenland|-51.72|64.18
        GM|Гамбия|Gambia|-16.58|13.45
        GN|Гвинея|Guinea|-13.71|9.64
        GP|Гваделупа|Guadeloupe|-61.73|16.00
        GQ|Экваториальная Гвинея|Equatorial Guinea|8.78|3.75
        GR|Греция|Greece|23.73|37.98
        GS|Южная Георгия и Южные Сандвичевы острова|South Georgia|-36.51|-54.28
        GT|Гватемала|Guatemala|-90.51|14.63
        GU|Гуам|Guam|144.75|13.47
        GW|Гвинея-Бисау|Guinea-Bissau|-15.60|11.86
        GY|Гайана|Guyana|-58.16|6.80
        HK|Гонконг|Hong Kong|114.17|22.32
        HM|Остров Херд и острова Макдональд|Heard Island|73.50|-53.10
        HN|Гондурас|Honduras|-87.21|14.07
        HR|Хорватия|Croatia|15.98|45.81
        HT|Гаити|Haiti|-72.34|18.54
        HU|Венгрия|Hungary|19.04|47.50
        ID|Индонезия|Indonesia|106.85|-6.21
        IE|Ирландия|Ireland|-6.26|53.35
        IL|Израиль|Israel|35.21|31.77
        IM|Остров Мэн|Isle of Man|-4.48|54.15
        IN|Индия|India|77.21|28.61
        IO|Британская территория в Индийском океане|British Indian Ocean Territory|72.42|-7.31
        IQ|Ирак|Iraq|44.37|33.31
        IR|Иран|Iran|51.39|35.69
        IS|Исландия|Iceland|-21.94|64.15
        IT|Италия|Italy|12.50|41.90
        JE|Джерси|Jersey|-2.10|49.19
        JM|Ямайка|Jamaica|-76.79|18.02
        JO|Иордания|Jordan|35.93|31.95
        JP|Япония|Japan|139.69|35.69
        KE|Кения|Kenya|36.82|-1.29
        KG|Киргизия|Kyrgyzstan|74.59|42.87
        KH|Камбоджа|Cambodia|104.92|11.56
        KI|Кирибати|Kiribati|173.03|1.45
        KM|Коморы|Comoros|43.26|-11.70
        KN|Сент-Китс и Невис|Saint Kitts and Nevis|-62.72|17.30
        KP|КНДР|North Korea|125.75|39.04
        KR|Южная Корея|South Korea/Korea|126.98|37.57
        KW|Кувейт|Kuwait|47.98|29.38
        KY|Каймановы острова|Cayman Islands|-81.38|19.29
        KZ|Казахстан|Kazakhstan|71.45|51.17
        LA|Лаос|Laos|102.63|17.98
        LB|Ливан|Lebanon|35.50|33.89
        LC|Сент-Люсия|Saint Lucia|-60.99|14.01
        LI|Лихтенштейн|Liechtenstein|9.52|47.14
        LK|Шри-Ланка|Sri Lanka|79.86|6.93
        LR|Либерия|Liberia|-10.80|6.30
        LS|Лесото|Lesotho|27.48|-29.31
        LT|Литва|Lithuania|25.28|54.69
        LU|Люксембург|Luxembourg|6.13|49.61
        LV|Латвия|Latvia|24.11|56.95
        LY|Ливия|Libya|13.19|32.89
        MA|Марокко|Morocco|-6.85|34.02
        MC|Монако|Monaco|7.42|43.74
        MD|Молдова|Moldova|28.86|47.01
        ME|Черногория|Montenegro|19.26|42.44
        MF|Сен-Мартен|Saint Martin|-63.08|18.07
        MG|Мадагаскар|Madagascar|47.51|-18.88
        MH|Маршалловы Острова|Marshall Islands|171.38|7.09
        MK|Северная Македония|North Macedonia/Macedonia|21.43|42.00
        ML|Мали|Mali|-8.00|12.64
        MM|Мьянма|Myanmar|96.13|19.76
        MN|Монголия|Mongolia|106.91|47.89
        MO|Макао|Macao/Macau|113.54|22.20
        MP|Северные Марианские острова|Northern Mariana Islands|145.75|15.18
        MQ|Мартиника|Martinique|-61.07|14.60
        MR|Мавритания|Mauritania|-15.98|18.08
        MS|Монтсеррат|Montserrat|-62.19|16.74
        MT|Мальта|Malta|14.51|35.90
        MU|Маврикий|Mauritius|57.50|-20.16
        MV|Мальдивы|Maldives|73.51|4.18
        MW|Малави|Malawi|33.79|-13.96
        MX|Мексика|Mexico|-99.13|19.43
        MY|Малайзия|Malaysia|101.69|3.14
        MZ|Мозамбик|Mozambique|32.59|-25.97
        NA|Намибия|Namibia|17.08|-22.56
        NC|Новая Каледония|New Caledonia|166.46|-22.26
        NE|Нигер|Niger|2.11|13.51
        NF|Остров Норфолк|Norfolk Island|167.95|-29.06
        NG|Нигерия|Nigeria|7.49|9.08
        NI|Никарагуа|Nicaragua|-86.25|12.11
        NL|Нидерланды|Netherlands/Holland|4.90|52.37
        NO|Норвегия|Norway|10.75|59.91
        NP|Непал|Nepal|85.32|27.72
        NR|Науру|Nauru|166.92|-0.55
        NU|Ниуэ|Niue|-169.92|-19.05
        NZ|Новая Зеландия|New Zealand|174.78|-41.29
        OM|Оман|Oman|58.41|23.59
        PA|Панама|Panama|-79.52|8.98
        PE|Перу|Peru|-77.04|-12.05
        PF|Французская Полинезия|French Polynesia|-149.57|-17.54
        PG|Папуа — Новая Гвинея|Papua New Guinea|147.18|-9.44
        PH|Филиппины|Philippines|120.98|14.60
        PK|Пакистан|Pakistan|73.05|33.68
        PL|Польша|Poland|21.01|52.23
        PM|Сен-Пьер и Микелон|Saint Pierre and Miquelon|-56.18|46.78
        PN|Острова Питкэрн|Pitcairn|-130.10|-25.07
        PR|Пуэрто-Рико|Puerto Rico|-66.11|18.47
        PS|Палестина|Palestine|35.20|31.90
        PT|Португалия|Portugal|-9.14|38.72
        PW|Палау|Palau|134.62|7.50
        PY|Парагвай|Paraguay|-57.58|-25.26
        QA|Катар|Qatar|51.53|25.29
        RE|Реюньон|Reunion|55.45|-20.88
        RO|Румыния|Romania|26.10|44.43
        RS|Сербия|Serbia|20.46|44.79
        RU|Россия|Russia|37.62|55.76
        RW|Руанда|Rwanda|30.06|-1.94
        SA|Саудовская Аравия|Saudi Arabia|46.68|24.71
        SB|Соломоновы Острова|Solomon Islands|159.95|-9.43
        SC|Сейшелы|Seychelles|55.45|-4.62
        SD|Судан|Sudan|32.53|15.50
        SE|Швеция|Sweden|18.07|59.33
        SG|Сингапур|Singapore|103.82|1.35
        SH|Остров Святой Елены|Saint Helena|-5.72|-15.93
        SI|Словения|Slovenia|14.51|46.06
        SJ|Шпицберген и Ян-Майен|Svalbard|15.63|78.22
        SK|Словакия|Slovakia|17.11|48.15
        SL|Сьерра-Леоне|Sierra Leone|-13.23|8.48
        SM|Сан-Марино|San Marino|12.45|43.94
        SN|Сенегал|Senegal|-17.47|14.72
        SO|Сомали|Somalia|45.32|2.05
        SR|Суринам|Suriname|-55.20|5.85
        SS|Южный Судан|South Sudan|31.58|4.86
        ST|Сан-Томе и Принсипи|Sao Tome and Principe|6.73|0.34
        SV|Сальвадор|El Salvador|-89.19|13.69
        SX|Синт-Мартен|Sint Maarten|-63.05|18.03
        SY|Сирия|Syria|36.29|33.51
        SZ|Эсватини|Eswatini/Swaziland|31.13|-26.31
        TC|Тёркс и Кайкос|Turks and Caicos|-71.14|21.46
        TD|Чад|Chad|15.04|12.13
        TF|Французские Южные территории|French Southern Territories|70.22|-49.35
        TG|Того|Togo|1.22|6.13
        TH|Таиланд|Thailand|100.50|13.76
        TJ|Таджикистан|Tajikistan|68.79|38.56
        TK|Токелау|Tokelau|-171.85|-9.20
        TL|Восточный Тимор|Timor-Leste/East Timor|125.57|-8.56
        TM|Туркменистан|Turkmenistan|58.38|37.95
        TN|Тунис|Tunisia|10.18|36.81
        TO|Тонга|Tonga|-175.20|-21.14
        TR|Турция|Turkey/Turkiye|32.85|39.93
        TT|Тринидад и Тобаго|Trinidad and Tobago|-61.52|10.65
        TV|Тувалу|Tuvalu|179.19|-8.52
        TW|Тайвань|Taiwan|121.56|25.03
        TZ|Танзания|Tanzania|35.74|-6.16
        UA|Украина|Ukraine|30.52|50.45
        UG|Уганда|Uganda|32.58|0.35
        UM|Внешние малые острова США|United States Minor Outlying Islands|166.65|19.28
        US|США|United States/USA|-77.04|38.91
        UY|Уругвай|Uruguay|-56.16|-34.90
        UZ|Узбекистан|Uzbekistan|69.24|41.31
        VA|Ватикан|Vatican|12.45|41.90
        VC|Сент-Винсент и Гренадины|Saint Vincent and the Grenadines|-61.23|13.16
        VE|Венесуэла|Venezuela|-66.90|10.48
        VG|Британские Виргинские острова|British Virgin Islands|-64.62|18.43
        VI|Виргинские острова США|US Virgin Islands|-64.93|18.34
        VN|Вьетнам|Vietnam|105.85|21.03
        VU|Вануату|Vanuatu|168.32|-17.73
        WF|Уоллис и Футуна|Wallis and Futuna|-176.17|-13.28
        WS|Самоа|Samoa|-171.77|-13.83
        YE|Йемен|Yemen|44.21|15.37
        YT|Майотта|Mayotte|45.23|-12.78
        ZA|ЮАР|South Africa|28.19|-25.75
        ZM|Замбия|Zambia|28.32|-15.39
        ZW|Зимбабве|Zimbabwe|31.05|-17.83
        """;

    private static readonly Dictionary<string, Info> ByCode = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, string> ByName = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Regex Names;

    static Countries()
    {
        foreach (var row in Table.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var f = row.Split('|');
            ByCode[f[0]] = new Info
            {
                Code = f[0],
                Name = f[1],
                Lon = double.Parse(f[3], CultureInfo.InvariantCulture),
                Lat = double.Parse(f[4], CultureInfo.InvariantCulture),
            };
            ByName.TryAdd(f[1], f[0]);
            foreach (var en in f[2].Split('/')) ByName.TryAdd(en, f[0]);
        }
        // длинные названия первыми: «Экваториальная Гвинея» раньше «Гвинеи», «Нигерия» раньше «Нигера»
        var alts = ByName.Keys.OrderByDescending(n => n.Length).Select(Regex.Escape);
        Names = new Regex(@"(?<!\w)(?:" + string.Join("|", alts) + @")(?!\w)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    }

    public static Info? Get(string code)
        => string.IsNullOrEmpty(code) ? null : ByCode.GetValueOrDefault(code);

    /// <summary>Код страны по имени сервера: флаг-эмодзи, затем название страны. Пусто, если не нашли.</summary>
    public static string Detect(string name)
    {
        // флаг — пара региональных букв U+1F1E6..U+1F1FF
        var runes = name.EnumerateRunes().ToList();
        for (var i = 0; i + 1 < runes.Count; i++)
        {
            int a = runes[i].Value - 0x1F1E6, b = runes[i + 1].Value - 0x1F1E6;
            if (a is >= 0 and < 26 && b is >= 0 and < 26)
            {
                var code = $"{(char)('A' + a)}{(char)('A' + b)}";
                if (ByCode.ContainsKey(code)) return code;
            }
        }
        var m = Names.Match(name);
        return m.Success ? ByName[m.Value] : "";
    }
}
