/*
 * Builds the onboarding screen's strings for one language from a fixed table, where each
 * language's texts are packed into a single pipe-separated string. The constructor chooses the row
 * for a language code and falls back to English for unknown codes. It splits the row and checks
 * that the piece count matches the key list. It then pairs each piece with the key at the same
 * position. Callers read strings through the indexer, which returns the key itself when it has no
 * text for it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace WelteTix;

internal sealed class MarketFinderOnboardingText
{
    /// <summary>
    /// Order matters here: the constructor matches keys to split pieces by position, so each row in
    /// Lines must list its 17 texts in exactly this order. Inserting, removing or reordering a key
    /// means changing every language row the same way, or the count check in the constructor throws
    /// for that language. Key names must stay distinct, because ToDictionary throws on a duplicate
    /// key.
    /// </summary>
    private static readonly string[] Keys = ["Title", "Description", "Email", "Password", "Connect", "CodeAlternative", "OpenAccount", "NewCode", "Working", "Connected", "CredentialsInvalid", "Required", "PasswordShort", "TrialUsed", "DeviceBusy", "Failed", "ActivationCode"];
    /// <summary>
    /// Language rows are matched case-insensitively, so "PT-br" finds the "pt-BR" row. A code with
    /// no exact match, such as "pt" or "zh-CN", still falls back to English because no prefix or
    /// parent lookup is done. The '|' character is the separator, so no translated text may contain
    /// it; one stray pipe adds a piece and makes the count check fail.
    /// </summary>
    private static readonly Dictionary<string, string> Lines = new(StringComparer.OrdinalIgnoreCase)
    {
        ["en"] = "Connect MarketFinder|Sign in with an existing account or create a new one. MarketFinder will be linked to this computer automatically.|Email|Password|Sign in / register and connect|Connect with an activation code instead|Open account|New code|Connecting…|MarketFinder is connected. You can start using the program.|Invalid email or password.|Fill in email and password.|A new password must contain at least 10 characters.|The trial for this program has already been used. Purchase or renew a license in your account.|The active license is already linked to another computer. Unlink it in your account first.|Could not connect MarketFinder. Try again later.|Activation code",
        ["id"] = "Hubungkan MarketFinder|Masuk dengan akun yang ada atau buat akun baru. MarketFinder akan otomatis ditautkan ke komputer ini.|Email|Kata sandi|Masuk / daftar dan hubungkan|Gunakan kode aktivasi|Buka akun|Kode baru|Menghubungkan…|MarketFinder terhubung. Program siap digunakan.|Email atau kata sandi salah.|Isi email dan kata sandi.|Kata sandi baru minimal 10 karakter.|Uji coba program ini sudah digunakan. Beli atau perpanjang lisensi di akun Anda.|Lisensi aktif sudah ditautkan ke komputer lain. Lepaskan tautannya di akun Anda.|MarketFinder tidak dapat dihubungkan. Coba lagi nanti.|Kode aktivasi",
        ["de"] = "MarketFinder verbinden|Melden Sie sich an oder erstellen Sie ein Konto. MarketFinder wird automatisch mit diesem Computer verbunden.|E-Mail|Passwort|Anmelden / registrieren und verbinden|Stattdessen Aktivierungscode verwenden|Konto öffnen|Neuer Code|Verbindung wird hergestellt…|MarketFinder ist verbunden und einsatzbereit.|E-Mail oder Passwort ist falsch.|E-Mail und Passwort eingeben.|Ein neues Passwort muss mindestens 10 Zeichen haben.|Der Test wurde bereits genutzt. Kaufen oder verlängern Sie die Lizenz im Konto.|Die aktive Lizenz ist bereits mit einem anderen Computer verbunden. Trennen Sie sie zuerst im Konto.|MarketFinder konnte nicht verbunden werden. Versuchen Sie es später erneut.|Aktivierungscode",
        ["es"] = "Conectar MarketFinder|Inicia sesión o crea una cuenta. MarketFinder se vinculará automáticamente a este equipo.|Correo electrónico|Contraseña|Iniciar sesión / registrarse y conectar|Usar un código de activación|Abrir cuenta|Nuevo código|Conectando…|MarketFinder está conectado y listo para usar.|Correo o contraseña incorrectos.|Introduce el correo y la contraseña.|Una contraseña nueva debe tener al menos 10 caracteres.|La prueba ya se ha utilizado. Compra o renueva la licencia en tu cuenta.|La licencia activa ya está vinculada a otro equipo. Desvincúlala primero.|No se pudo conectar MarketFinder. Inténtalo más tarde.|Código de activación",
        ["fr"] = "Connecter MarketFinder|Connectez-vous ou créez un compte. MarketFinder sera automatiquement lié à cet ordinateur.|E-mail|Mot de passe|Se connecter / s’inscrire et connecter|Utiliser un code d’activation|Ouvrir le compte|Nouveau code|Connexion…|MarketFinder est connecté et prêt à l’emploi.|E-mail ou mot de passe incorrect.|Saisissez l’e-mail et le mot de passe.|Un nouveau mot de passe doit contenir au moins 10 caractères.|L’essai a déjà été utilisé. Achetez ou renouvelez la licence dans votre compte.|La licence active est déjà liée à un autre ordinateur. Dissociez-la d’abord.|Impossible de connecter MarketFinder. Réessayez plus tard.|Code d’activation",
        ["it"] = "Collega MarketFinder|Accedi o crea un account. MarketFinder verrà collegato automaticamente a questo computer.|Email|Password|Accedi / registrati e collega|Usa un codice di attivazione|Apri account|Nuovo codice|Collegamento…|MarketFinder è collegato e pronto.|Email o password non validi.|Inserisci email e password.|Una nuova password deve avere almeno 10 caratteri.|La prova è già stata usata. Acquista o rinnova la licenza nell’account.|La licenza attiva è già collegata a un altro computer. Scollegala prima.|Impossibile collegare MarketFinder. Riprova più tardi.|Codice di attivazione",
        ["nl"] = "MarketFinder verbinden|Meld u aan of maak een account. MarketFinder wordt automatisch aan deze computer gekoppeld.|E-mail|Wachtwoord|Aanmelden / registreren en verbinden|Activeringscode gebruiken|Account openen|Nieuwe code|Verbinden…|MarketFinder is verbonden en klaar voor gebruik.|Onjuist e-mailadres of wachtwoord.|Vul e-mail en wachtwoord in.|Een nieuw wachtwoord moet minimaal 10 tekens bevatten.|De proefperiode is al gebruikt. Koop of verleng de licentie in uw account.|De actieve licentie is al aan een andere computer gekoppeld. Ontkoppel die eerst.|MarketFinder kon niet worden verbonden. Probeer het later opnieuw.|Activeringscode",
        ["no"] = "Koble til MarketFinder|Logg inn eller opprett en konto. MarketFinder kobles automatisk til denne datamaskinen.|E-post|Passord|Logg inn / registrer og koble til|Bruk aktiveringskode|Åpne konto|Ny kode|Kobler til…|MarketFinder er tilkoblet og klar.|Feil e-post eller passord.|Fyll inn e-post og passord.|Et nytt passord må ha minst 10 tegn.|Prøveperioden er allerede brukt. Kjøp eller forny lisensen på kontoen.|Den aktive lisensen er allerede koblet til en annen datamaskin. Koble den fra først.|Kunne ikke koble til MarketFinder. Prøv igjen senere.|Aktiveringskode",
        ["pl"] = "Połącz MarketFinder|Zaloguj się lub utwórz konto. MarketFinder zostanie automatycznie przypisany do tego komputera.|E-mail|Hasło|Zaloguj / zarejestruj i połącz|Użyj kodu aktywacyjnego|Otwórz konto|Nowy kod|Łączenie…|MarketFinder jest połączony i gotowy.|Nieprawidłowy e-mail lub hasło.|Wpisz e-mail i hasło.|Nowe hasło musi mieć co najmniej 10 znaków.|Okres próbny został już wykorzystany. Kup lub przedłuż licencję na koncie.|Aktywna licencja jest przypisana do innego komputera. Najpierw ją odłącz.|Nie udało się połączyć MarketFinder. Spróbuj później.|Kod aktywacyjny",
        ["pt-BR"] = "Conectar MarketFinder|Entre ou crie uma conta. O MarketFinder será vinculado automaticamente a este computador.|Email|Senha|Entrar / cadastrar e conectar|Usar código de ativação|Abrir conta|Novo código|Conectando…|MarketFinder conectado e pronto para uso.|Email ou senha inválidos.|Informe email e senha.|A nova senha deve ter pelo menos 10 caracteres.|O teste já foi usado. Compre ou renove a licença na sua conta.|A licença ativa já está vinculada a outro computador. Desvincule-a primeiro.|Não foi possível conectar o MarketFinder. Tente novamente mais tarde.|Código de ativação",
        ["sv"] = "Anslut MarketFinder|Logga in eller skapa ett konto. MarketFinder kopplas automatiskt till den här datorn.|E-post|Lösenord|Logga in / registrera och anslut|Använd aktiveringskod|Öppna konto|Ny kod|Ansluter…|MarketFinder är anslutet och klart.|Fel e-postadress eller lösenord.|Fyll i e-post och lösenord.|Ett nytt lösenord måste ha minst 10 tecken.|Testperioden har redan använts. Köp eller förnya licensen på kontot.|Den aktiva licensen är redan kopplad till en annan dator. Koppla från den först.|MarketFinder kunde inte anslutas. Försök igen senare.|Aktiveringskod",
        ["tr"] = "MarketFinder’yu bağla|Oturum açın veya hesap oluşturun. MarketFinder bu bilgisayara otomatik bağlanır.|E-posta|Parola|Giriş yap / kaydol ve bağla|Etkinleştirme kodu kullan|Hesabı aç|Yeni kod|Bağlanıyor…|MarketFinder bağlandı ve kullanıma hazır.|E-posta veya parola hatalı.|E-posta ve parolayı girin.|Yeni parola en az 10 karakter olmalıdır.|Deneme daha önce kullanılmış. Hesabınızdan lisans satın alın veya yenileyin.|Etkin lisans başka bir bilgisayara bağlı. Önce hesabınızdan bağlantıyı kaldırın.|MarketFinder bağlanamadı. Daha sonra tekrar deneyin.|Etkinleştirme kodu",
        ["ru"] = "Подключение MarketFinder|Войдите в существующий аккаунт или создайте новый. MarketFinder автоматически привяжется к этому компьютеру.|Email|Пароль|Войти / зарегистрироваться и привязать|Или подключить кодом активации|Открыть личный кабинет|Новый код|Подключаю…|MarketFinder подключён. Можно начинать работу.|Неверный email или пароль.|Введите email и пароль.|Новый пароль должен содержать не менее 10 символов.|Пробный период этой программы уже использован. Купите или продлите лицензию в личном кабинете.|Активная лицензия уже привязана к другому компьютеру. Сначала отвяжите её в личном кабинете.|Не удалось подключить MarketFinder. Повторите позже.|Код активации",
        ["ar"] = "ربط MarketFinder|سجّل الدخول أو أنشئ حسابًا. سيتم ربط MarketFinder بهذا الكمبيوتر تلقائيًا.|البريد الإلكتروني|كلمة المرور|تسجيل الدخول / التسجيل والربط|استخدام رمز التفعيل|فتح الحساب|رمز جديد|جارٍ الربط…|تم ربط MarketFinder وهو جاهز للاستخدام.|البريد الإلكتروني أو كلمة المرور غير صحيحة.|أدخل البريد الإلكتروني وكلمة المرور.|يجب ألا تقل كلمة المرور الجديدة عن 10 أحرف.|تم استخدام الفترة التجريبية. اشترِ الترخيص أو جدده من حسابك.|الترخيص النشط مرتبط بكمبيوتر آخر. قم بإلغاء ربطه أولًا.|تعذر ربط MarketFinder. حاول لاحقًا.|رمز التفعيل",
        ["ja"] = "MarketFinder を接続|既存のアカウントでログインするか、新規作成してください。MarketFinder はこのコンピューターに自動的に接続されます。|メール|パスワード|ログイン / 登録して接続|アクティベーションコードを使用|アカウントを開く|新しいコード|接続中…|MarketFinder を接続しました。使用を開始できます。|メールまたはパスワードが正しくありません。|メールとパスワードを入力してください。|新しいパスワードは10文字以上必要です。|試用版は使用済みです。アカウントでライセンスを購入または更新してください。|有効なライセンスは別のコンピューターに接続されています。先に解除してください。|MarketFinder を接続できませんでした。後でもう一度お試しください。|アクティベーションコード",
        ["zh-Hans"] = "连接 MarketFinder|登录现有账户或创建新账户。MarketFinder 将自动绑定到此电脑。|电子邮件|密码|登录 / 注册并连接|使用激活码|打开账户|新代码|正在连接…|MarketFinder 已连接，可以开始使用。|电子邮件或密码错误。|请输入电子邮件和密码。|新密码至少需要10个字符。|此程序的试用已使用。请在账户中购买或续订许可证。|有效许可证已绑定到另一台电脑，请先解绑。|无法连接 MarketFinder，请稍后重试。|激活码",
        ["zh-Hant"] = "連接 MarketFinder|登入現有帳戶或建立新帳戶。MarketFinder 將自動綁定到此電腦。|電子郵件|密碼|登入 / 註冊並連接|使用啟用碼|開啟帳戶|新代碼|正在連接…|MarketFinder 已連接，可以開始使用。|電子郵件或密碼錯誤。|請輸入電子郵件和密碼。|新密碼至少需要10個字元。|此程式的試用已使用。請在帳戶中購買或續訂授權。|有效授權已綁定到另一台電腦，請先解除綁定。|無法連接 MarketFinder，請稍後重試。|啟用碼",
        ["ko"] = "MarketFinder 연결|기존 계정으로 로그인하거나 새 계정을 만드세요. MarketFinder가 이 컴퓨터에 자동으로 연결됩니다.|이메일|비밀번호|로그인 / 가입 및 연결|활성화 코드 사용|계정 열기|새 코드|연결 중…|MarketFinder가 연결되어 사용할 준비가 되었습니다.|이메일 또는 비밀번호가 올바르지 않습니다.|이메일과 비밀번호를 입력하세요.|새 비밀번호는 10자 이상이어야 합니다.|이 프로그램의 체험판은 이미 사용되었습니다. 계정에서 라이선스를 구매하거나 갱신하세요.|활성 라이선스가 다른 컴퓨터에 연결되어 있습니다. 먼저 연결을 해제하세요.|MarketFinder를 연결하지 못했습니다. 나중에 다시 시도하세요.|활성화 코드"
    };

    /// <summary>
    /// Every call re-splits the chosen row and rebuilds the lookup, so no instance shares state
    /// with another. Only the row actually picked is validated; a broken row for another language
    /// goes unnoticed until that language is requested.
    /// </summary>
    public MarketFinderOnboardingText(string code)
    {
        // An unknown code silently yields the English row instead of throwing. A null code is not
        // covered by this fallback, because Dictionary.TryGetValue throws ArgumentNullException
        // for a null key.
        var value = Lines.TryGetValue(code, out var found) ? found : Lines["en"];
        var parts = value.Split('|');
        // This guards the positional pairing on the next line: too few pieces would index past the
        // end, and too many would drop texts without any error. For example, if a row loses one
        // segment it splits into 16 pieces and the message reads "Invalid onboarding text for de:
        // 16/17". When the English fallback was used, the message still names the requested code,
        // not "en".
        if (parts.Length != Keys.Length) throw new InvalidOperationException($"Invalid onboarding text for {code}: {parts.Length}/{Keys.Length}");
        // Each key gets the piece at its own index, so Title maps to parts[0] and ActivationCode
        // maps to parts[16]. Unlike the language table, this lookup is case-sensitive: "Title"
        // finds the text, but "title" does not.
        _values = Keys.Select((key, index) => (key, index)).ToDictionary(item => item.key, item => parts[item.index], StringComparer.Ordinal);
    }
    /// <summary>
    /// Set once by the constructor and never changed afterwards; it holds exactly the 17 keys with
    /// that language's texts.
    /// </summary>
    private readonly Dictionary<string, string> _values;
    /// <summary>
    /// A missing key does not throw; the key string itself comes back as the visible text. For
    /// example, this["Titel"] returns "Titel" and this["title"] returns "title", so a misspelled or
    /// wrongly cased key shows up on screen instead of failing.
    /// </summary>
    public string this[string key] => _values.TryGetValue(key, out var value) ? value : key;
}
