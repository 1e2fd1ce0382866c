/*
 * Declares the lookup enums for AD attribute values: drive letters, object status, access
 * permission, shadowing and callback options, country codes, GPO status, trust topology and trust
 * password-rotation status. Several start at 1 with no zero member, so a default or unset field
 * holds an unnamed value, and others place their zero member out of order.
 */
namespace Zalmevan.ActiveDirectory.Operations.Helper
{
    /// <summary>
    /// noDrive is 0 and d to z are 1 to 23, so a letter's value is its alphabet position minus
    /// three; h is 8 - 3 = 5. Letters a to c have no member.
    /// </summary>
    public enum DriveNames{
        noDrive,
       d,
       e,
       f,
       g,
       h,
       i,
       j,
       k,
        l,
        m,
        n,
        o,
        p,
        q,
        r,
        s,
        t,
        u,
        v,
        w,
        x,
        y,
        z

    }


    /// <summary>
    /// Values run 1 to 3, so default(ObjectStatusEnum) is 0 and matches no member.
    /// </summary>
    public enum ObjectStatusEnum {

        Active=1,
        Expired=2, 
        Never_Expires=3
        
    }
    public enum NAPenums
    {
        Allow_access=1,
        Deny_access=2,
        /// <summary>
        /// Zero, though listed last, so it is the default of this enum.
        /// </summary>
        Control_access_through_NPS_Network_Policy=0
    }


    /// <summary>
    /// Default is 0 and Disable is 5; 1 to 4 cover the input and notify combinations, each pair by
    /// its own value rather than by bits.
    /// </summary>
    public enum CtxShadow {
        Disable=5,
        Default=0,
        EnableInputNotify=1,
        EnableInputNoNotify=2,
        EnableNoInputNotify=3,
        EnableNoInputNoNotify=4

    }



    public enum CallBackEnums{
        /// <summary>
        /// The first member has no initializer, so setZero is 0; the others are set out of order to
        /// 1, 2, 4 and 32, and the enum is not marked [Flags].
        /// </summary>
        setZero,
        setByDefault=4,
        alwaysCallBackTo=2,
        defaultValue=32,
        noCallBack=1

    }
    public enum CountryCode
    {


        /// <summary>
        /// noCountry is 0 and the two-letter codes follow alphabetically from 1 to 242.
        /// </summary>
        noCountry=0,
        ad=1,
        ae=2,
        af=3,
        ag=4,
        ai=5,
        al=6,
        am=7,
        an=8,
        ao=9,
        aq=10,
        ar=11,
        /// <summary>
        /// Codes that are C# keywords (as, do, in, is) are spelled with a capital letter, so a
        /// case-sensitive name match against lowercase codes will miss As, Do, In and Is.
        /// </summary>
        As=12,
        at=13,
        au=14,
        aw=15,
        ax=16,
        az=17,
        ba=18,
        bb=19,
        bd=20,
        be=21,
        bf=22,
        bg=23,
        bh=24,
        bi=25,
        bj=26,
        bm=27,
        bn=28,
        bo=29,
        br=30,
        bs=31,
        bt=32,
        bv=33,
        bw=34,
        by=35,
        bz=36,
        ca=37,
        cb=38,
        cc=39,
        cd=40,
        cf=41,
        cg=42,
        ch=43,
        ci=44,
        ck=45,
        cl=46,
        cm=47,
        cn=48,
        co=49,
        cr=50,
        cs=51,
        cu=52,
        cv=53,
        cx=54,
        cy=55,
        cz=56,
        de=57,
        dj=58,
        dk=59,
        dm=60,
        Do=61,
        dz=62,
        ec=63,
        ee=64,
        eg=65,
        er=66,
        es=67,
        et=68,
        fi=69,
        fj=70,
        fk=71,
        fm=72,
        fo=73,
        fr=74,
        fx=75,
        ga=76,
        gb=77,
        gd=78,
        ge=79,
        gf=80,
        gh=81,
        gi=82,
        gl=83,
        gm=84,
        gn=85,
        gp=86,
        gq=87,
        gr=88,
        gs=89,
        gt=90,
        gu=91,
        gw=92,
        gy=93,
        hk=94,
        hm=95,
        hn=96,
        hr=97,
        ht=98,
        hu=99,
        id=100,
        ie=101,
        il=102,
        In=103,
        io=104,
        iq=105,
        ir=106,
        Is=107,
        it=108,
        jm=109,
        jo=110,
        jp=111,
        ke=112,
        kg=113,
        kh=114,
        ki=115,
        km=116,
        kn=117,
        kp=118,
        kr=119,
        kw=120,
        ky=121,
        kz=122,
        la=123,
        lb=124,
        lc=125,
        li=126,
        lk=127,
        lr=128,
        ls=129,
        lt=130,
        lu=131,
        lv=132,
        ly=133,
        ma=134,
        mc=135,
        md=136,
        mg=137,
        mh=138,
        mk=139,
        ml=140,
        mm=141,
        mn=142,
        mo=143,
        mp=144,
        mq=145,
        mr=146,
        ms=147,
        mt=148,
        mu=149,
        mv=150,
        mw=151,
        mx=152,
        my=153,
        mz=154,
        na=155,
        nc=156,
        ne=157,
        nf=158,
        ng=159,
        ni=160,
        nl=161,
        no=162,
        np=163,
        nr=164,
        nu=165,
        nz=166,
        om=167,
        oo=168,
        pa=169,
        pe=170,
        pf=171,
        pg=172,
        ph=173,
        pk=174,
        pl=175,
        pm=176,
        pn=177,
        pr=178,
        ps=179,
        pt=180,
        pw=181,
        py=182,
        qa=183,
        re=184,
        ro=185,
        ru=186,
        rw=187,
        sa=188,
        sb=189,
        sc=190,
        sd=191,
        se=192,
        sg=193,
        sh=194,
        si=195,
        sj=196,
        sk=197,
        sl=198,
        sm=199,
        sn=200,
        so=201,
        sr=202,
        st=203,
        sv=204,
        sy=205,
        sz=206,
        tc=207,
        td=208,
        tf=209,
        tg=210,
        th=211,
        tj=212,
        tk=213,
        tl=214,
        tm=215,
        tn=216,
        to=217,
        tp=218,
        tr=219,
        tt=220,
        tv=221,
        tw=222,
        tz=223,
        ua=224,
        ug=225,
        us=226,
        uy=227,
        uz=228,
        va=229,
        vc=230,
        ve=231,
        vg=232,
        vi=233,
        vn=234,
        vu=235,
        wf=236,
        ws=237,
        ye=238,
        yt=239,
        za=240,
        zm=241,
        zw=242
    }
    /// <summary>
    /// Implicit values 0 to 3, with Enabled as the default.
    /// </summary>
    public enum GPOStatusType
    {
        Enabled,
        UserConfigurationSettingsDisabled,
        CoumputerConfigurationSettingsDisabled,
        AllSettingsDisabled
    }
    /// <summary>
    /// Values 1 to 6 with no zero member.
    /// </summary>
    public enum TrustTopologyType
    {
        Realm = 1,
        External = 2,
        Child = 3,
        Parent = 4,
        Shortcut = 5,
        Forest = 6
    }
    /// <summary>
    /// Values 1 to 3; the trailing comma after NotApplicable is allowed and adds no member.
    /// </summary>
    public enum TrustPwdRotationStatusEnum
    {
        Healthy=1,
        Unhealthy=2,
        NotApplicable=3,
    }
}
