/*
 * Draws a round padlock badge beside a set of buttons on a UI Toolkit panel and lets the player
 * unlock the buttons and drag them, either all together or one at a time. Offsets are saved to a
 * text file, keyed by button set, skin and button. A host calls Passo every frame with the live
 * buttons. Each call rebuilds the overlay if the panel root changed, applies stored offsets as
 * translate styles, and sends mouse input to click, badge-press or drag handling. It then fades
 * the badge, places the tooltip and repaints dashed outlines. All instances with the same file
 * path share one in-memory Arquivo, and tooltip texts come from DoIdioma.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using Il2CppInterop.Runtime;
using SI.Bindable;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace FMTalvoRio.Cadeado;

// O cadeado que destrava os botões do mod para arrastá-los: bloqueado, todos juntos ou um de cada vez.
// As posições ficam num arquivo, por conjunto de botões e por skin do jogo.
public sealed class CadeadoDosBotoes
{
    private const float LadoDoSelo = 19f;
    private const float LadoDoIcone = 11f;
    /// <summary>
    /// The badge's top-right corner sits this far to the right of the last button's right edge, and
    /// SeloParaCima puts it that far above the button's top.
    /// </summary>
    private const float SeloParaFora = 10f;
    private const float SeloParaCima = 11f;
    /// <summary>
    /// The mouse counts as near when it is within this many panel units of the union of the
    /// buttons' rectangles.
    /// </summary>
    private const float MargemDoMouse = 14f;
    private const float FolgaDoGrupo = 6f;
    private const float FolgaDoBotao = 4f;
    private const float Traco = 4f;
    private const float Vao = 3f;
    private const float SegundosParaAparecer = 0.15f;
    private const float LimiarDoArrasto = 4f;
    /// <summary>
    /// Stored under the button name "*", this is the offset shared by the whole set; a button's
    /// final offset is this plus its own entry.
    /// </summary>
    private const string Grupo = "*";
    /// <summary>
    /// In the file, this marker line alone means every set was already clicked; followed by "|" and
    /// a set name, it marks only that set.
    /// </summary>
    private const string LinhaDeJaClicado = "cadeado-ja-clicado";

    private readonly string arquivo;
    private readonly Action<string> log;
    /// <summary>
    /// Taken from the static arquivos map, so other instances with the same path read and write
    /// this same object.
    /// </summary>
    private readonly Arquivo dados;

    /// <summary>
    /// These statics cache the last language lookup and the detected skin for all instances.
    /// </summary>
    private static string ultimoIdioma;
    private static Textos ultimosTextos;
    private static string skinCarregada;

    private string conjunto;
    private string skin;
    private VisualElement raiz;
    private VisualElement camada;
    private VisualElement selo;
    private VisualElement icone;
    private VisualElement dica;
    private TextElement dicaTitulo;
    private TextElement dicaComo;
    private TextElement dicaRepor;
    private bool fonteCopiada;
    /// <summary>
    /// The badge's fade from 0 to 1; values above 0.5 make the badge clickable and count for hover.
    /// </summary>
    private float opacidade;
    /// <summary>
    /// Cached result of AlgumBotaoNaFrente, refreshed at most once every
    /// SegundosEntreConferenciasDaFrente of unscaled time.
    /// </summary>
    private bool botaoNaFrente;
    private float proximaConferenciaDaFrente;
    private const float SegundosEntreConferenciasDaFrente = 0.25f;
    private const float FracaoDaTelaDeOutraTela = 0.5f;
    /// <summary>
    /// Hash of the state and button rectangles at the last outline repaint; Contornar compares
    /// against it.
    /// </summary>
    private int assinaturaDoContorno;
    private bool arrastando;
    /// <summary>
    /// True from a left press on the badge until release, even if the press turned into a drag.
    /// </summary>
    private bool apertouNoSelo;
    private string chaveArrastada;
    private Vector2 inicioDoMouse;
    private Vector2 inicioDoDeslocamento;
    /// <summary>
    /// Bounds on mouse movement for the current drag, set by PrepararArrasto, so the moved buttons
    /// stay inside the root.
    /// </summary>
    private Vector2 folgaMinima;
    private Vector2 folgaMaxima;

    private Dictionary<string, Vector2> guardados => dados.Posicoes;

    /// <summary>
    /// Normalises the name with SoLetras and first looks for an exact match in PorIdioma. Failing
    /// that, it takes the longest table name that is a prefix, so "Spanish_Latam_X" matches Latin
    /// American Spanish over plain Spanish, and no match gives English. Repeating the same input
    /// returns the cached object.
    /// </summary>
    public static Textos DoIdioma(string idiomaDoJogo)
    {
        if (idiomaDoJogo == ultimoIdioma && ultimosTextos != null)
            return ultimosTextos;

        string nome = SoLetras(idiomaDoJogo);
        // When no exact match exists, FirstOrDefault yields a default tuple whose Dica is null,
        // which sends the lookup into the prefix search.
        Textos textos = Textos.PorIdioma.FirstOrDefault(idioma => idioma.Nomes.Any(n => SoLetras(n) == nome)).Dica
            ?? Textos.PorIdioma
                .SelectMany(idioma => idioma.Nomes.Select(n => (Nome: SoLetras(n), idioma.Dica)))
                .Where(par => par.Nome.Length > 0 && nome.StartsWith(par.Nome, StringComparison.Ordinal))
                .OrderByDescending(par => par.Nome.Length)
                .Select(par => par.Dica)
                .FirstOrDefault();
        ultimoIdioma = idiomaDoJogo;
        textos ??= Textos.Ingles;
        ultimosTextos = textos;
        return textos;
    }

    /// <summary>
    /// Lowercases with invariant rules and keeps only letters and digits, so "Portuguese_Portugal"
    /// becomes "portugueseportugal"; null becomes an empty string.
    /// </summary>
    private static string SoLetras(string texto) =>
        new string((texto ?? "").ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());

    /// <summary>
    /// Computed once per process: the plugin check runs first, then the installed-bundle check, and
    /// "padrao" is the fallback.
    /// </summary>
    public static string SkinCarregada => skinCarregada ??= TemSkinB() ? "autorb" : TemSkinA() ? "autora" : "padrao";

    // A skin só conta se o bundle instalado ainda tem o hash que o instalador anotou.
    private static bool TemSkinA()
    {
        // Any file or format error makes the skin count as absent.
        try
        {
            string instalado = Path.Combine(Paths.ConfigPath, "AutorASkins", "installed.txt");
            if (!File.Exists(instalado))
                return false;
            // The install note is tab-separated, and it must contain a line whose first field is
            // "Skin".
            string[] linhas = File.ReadAllLines(instalado);
            if (!linhas.Any(linha => linha.StartsWith("Skin\t", StringComparison.Ordinal)))
                return false;

            string pasta = Path.Combine(Paths.GameRootPath, "fm_Data", "StreamingAssets", "aa", "StandaloneWindows64");
            // Uses "Bundle" lines with at least four fields: field 1 is a file name under the
            // platform folder and field 3 is the expected hash. Among the files that exist, the
            // smallest one is checked.
            var bundle = linhas
                .Select(linha => linha.Split('\t'))
                .Where(partes => partes.Length >= 4 && partes[0] == "Bundle")
                .Select(partes => (Info: new FileInfo(Path.Combine(pasta, partes[1])), Hash: partes[3]))
                .Where(b => b.Info.Exists)
                .OrderBy(b => b.Info.Length)
                .FirstOrDefault();
            // When no listed file exists, the default tuple has a null Info.
            if (bundle.Info == null)
                return false;

            using SHA256 sha = SHA256.Create();
            using FileStream fluxo = bundle.Info.OpenRead();
            // Hashes the whole file with SHA-256 and compares the hex text to the noted hash,
            // ignoring letter case.
            return Convert.ToHexString(sha.ComputeHash(fluxo)).Equals(bundle.Hash, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    private static bool TemSkinB()
    {
        try
        {
            // True if any plugin loaded by the BepInEx IL2CPP chainloader has a name containing
            // this text, ignoring case; any exception gives false.
            return IL2CPPChainloader.Instance.Plugins.Values
                .Any(p => p.Metadata.Name.IndexOf("AutorB", StringComparison.OrdinalIgnoreCase) >= 0);
        }
        catch
        {
            return false;
        }
    }

    public Estado Atual { get; private set; }

    public bool Destrancado => Atual != Estado.Bloqueado;

    /// <summary>
    /// Stays false until the badge was clicked for this set, or globally by the bare marker;
    /// meanwhile the badge is red and always shown.
    /// </summary>
    private bool jaClicado => dados.TodosClicados || conjunto != null && dados.Clicados.Contains(conjunto);

    /// <summary>
    /// Set by the caller, typically from DoIdioma; MostrarDica reads it every frame.
    /// </summary>
    public Textos Dica = Textos.Ingles;

    private List<(string, VisualElement)> botoes = new();

    /// <summary>
    /// Only the first instance for a path reads the file; later instances reuse the loaded Arquivo
    /// and see changes made in memory by others.
    /// </summary>
    public CadeadoDosBotoes(string arquivo, Action<string> log)
    {
        this.arquivo = arquivo;
        this.log = log;
        if (arquivos.TryGetValue(arquivo, out dados))
            return;
        dados = new Arquivo();
        arquivos[arquivo] = dados;
        Carregar();
    }

    /// <summary>
    /// Runs once per frame. It removes from the caller's list any button no longer attached to a
    /// panel, then keeps that same list for later calls.
    /// </summary>
    public void Passo(string conjunto, string skin, List<(string, VisualElement)> botoes, TextElement modeloDeTexto)
    {
        // A button without a panel has no layout or picking, so it is dropped before anything
        // reads worldBound.
        botoes.RemoveAll(b => b.Item2?.panel == null);
        if (botoes.Count == 0)
        {
            Esconder();
            return;
        }
        // Changing set or skin ends any drag, which saves it under the old key, and relocks, so a
        // drag never writes into another set's keys.
        if (conjunto != this.conjunto || skin != this.skin)
        {
            Soltar();
            Mudar(Estado.Bloqueado);
        }
        this.conjunto = conjunto;
        this.skin = skin;
        this.botoes = botoes;
        if (!Montar(botoes[0].Item2))
            return;
        CopiarFonte(modeloDeTexto);
        Aplicar();

        Mouse mouse = Mouse.current;
        // NaN marks "no mouse": every Rect.Contains on it is false and the input handlers skip it.
        Vector2 ponto = new(float.NaN, float.NaN);
        if (mouse != null)
        {
            Vector2 naTela = mouse.position.ReadValue();
            // The Input System measures y from the bottom of the screen while the panel expects y
            // from the top, so y is flipped before ScreenToPanel.
            ponto = RuntimePanelUtils.ScreenToPanel(raiz.panel, new Vector2(naTela.x, Screen.height - naTela.y));
        }

        // A press that began on the badge takes priority over a button drag, which takes priority
        // over new clicks, so one press never triggers two actions.
        if (apertouNoSelo)
            SeloApertado(mouse, ponto);
        else if (arrastando)
            Arrastar(mouse, ponto);
        else
            Clicar(mouse, ponto);

        // Escape relocks only between drags and only while the game window has focus.
        if (Destrancado && !arrastando && Application.isFocused)
        {
            if (Keyboard.current?.escapeKey.wasPressedThisFrame ?? false)
                Mudar(Estado.Bloqueado);
        }

        Rect lugarDoSelo = PosicionarSelo();
        bool sobreOSelo = opacidade > 0.5f && lugarDoSelo.Contains(ponto);
        // The badge's own rectangle counts as near even when it sits outside the buttons' margin.
        bool perto = sobreOSelo || Expandir(Uniao(botoes.Select(b => b.Item2.worldBound)), MargemDoMouse, MargemDoMouse).Contains(ponto);
        // Visible while dragging, or when a button is unobscured and the mouse is near, the
        // buttons are unlocked or the set was never clicked. The front check is skipped during
        // drags.
        Aparecer(arrastando || AlgumBotaoNaFrente() && (perto || Destrancado || !jaClicado));
        MostrarDica(sobreOSelo && !arrastando, lugarDoSelo);
        Contornar();
    }

    /// <summary>
    /// Ends any press and drag, saving a drag in progress, relocks and hides the badge and tooltip
    /// at once without the fade.
    /// </summary>
    public void Esconder()
    {
        apertouNoSelo = false;
        Soltar();
        Mudar(Estado.Bloqueado);
        opacidade = 0f;
        if (camada == null)
            return;
        selo.style.display = DisplayStyle.None;
        dica.style.display = DisplayStyle.None;
        camada.MarkDirtyRepaint();
    }

    /// <summary>
    /// Does nothing for the current state. Otherwise it recolours the badge and icon and marks the
    /// outlines for repaint, since both depend on the state.
    /// </summary>
    private void Mudar(Estado novo)
    {
        if (novo == Atual)
            return;
        Atual = novo;
        PintarSelo();
        camada?.MarkDirtyRepaint();
        log($"cadeado {conjunto}: {Atual}");
    }

    /// <summary>
    /// For example, set "tatica", skin "padrao" and button "ok" give "tatica|padrao|ok", and the
    /// group key ends in "|*".
    /// </summary>
    private string Chave(string botao) => $"{conjunto}|{skin}|{botao}";

    private Vector2 Guardado(string chave) =>
        guardados.TryGetValue(chave, out Vector2 deslocamento) ? deslocamento : Vector2.zero;

    /// <summary>
    /// For example, a group offset of (10,0) plus an own offset of (0,-5) gives a translate of
    /// (10,-5); a missing key counts as zero.
    /// </summary>
    private Vector2 Deslocamento(string botao) => Guardado(Chave(Grupo)) + Guardado(Chave(botao));

    /// <summary>
    /// Writes translate only when it differs from the resolved value by more than 0.01, so
    /// unchanged buttons are not restyled every frame.
    /// </summary>
    private void Aplicar()
    {
        foreach ((string botao, VisualElement elemento) in botoes)
        {
            Vector2 deslocamento = Deslocamento(botao);
            Vector3 atual = elemento.resolvedStyle.translate;
            if (Mathf.Abs(atual.x - deslocamento.x) > 0.01f || Mathf.Abs(atual.y - deslocamento.y) > 0.01f)
                elemento.style.translate = new StyleTranslate(new Translate(new Length(deslocamento.x), new Length(deslocamento.y)));
        }
    }

    /// <summary>
    /// Removes every key of the current set and skin, the group key included, so the buttons go
    /// back to zero offset; other skins keep their positions. Applies and saves at once.
    /// </summary>
    private void Repor()
    {
        string prefixo = conjunto + "|" + skin + "|";
        foreach (string chave in guardados.Keys.Where(k => k.StartsWith(prefixo, StringComparison.Ordinal)).ToList())
            guardados.Remove(chave);
        Aplicar();
        Gravar();
        log($"cadeado {conjunto}: repostos no lugar padrão ({skin})");
    }

    /// <summary>
    /// Acts only on the frame a mouse button goes down and only when the mouse has a panel
    /// position.
    /// </summary>
    private void Clicar(Mouse mouse, Vector2 ponto)
    {
        if (mouse == null || float.IsNaN(ponto.x))
            return;
        bool esquerdo = mouse.leftButton.wasPressedThisFrame;
        bool direito = mouse.rightButton.wasPressedThisFrame;
        if (!esquerdo && !direito)
            return;

        VisualElement tocado;
        try
        {
            // Picking goes through the native panel; a failure just ignores this click.
            tocado = raiz.panel.Pick(ponto);
        }
        catch
        {
            return;
        }
        if (tocado == null)
            return;

        // The badge counts only once it is more than half faded in, matching the opacity at which
        // Aparecer makes it pickable. A right-click resets in any state.
        if (opacidade > 0.5f && Dentro(tocado, selo))
        {
            if (direito)
            {
                Repor();
                return;
            }
            apertouNoSelo = true;
            PrepararArrasto(Grupo, botoes.Select(b => b.Item2), ponto);
            return;
        }

        // Buttons can be grabbed only with the left button while unlocked.
        if (!esquerdo || !Destrancado)
            return;
        (string, VisualElement) alvo = botoes.FirstOrDefault(b => Dentro(tocado, b.Item2));
        if (alvo.Item2 == null)
            return;
        if (Atual == Estado.Todos)
            PrepararArrasto(Grupo, botoes.Select(b => b.Item2), ponto);
        else
            PrepararArrasto(alvo.Item1, new[] { alvo.Item2 }, ponto);
        // Button drags start immediately, with no movement threshold.
        arrastando = true;
    }

    /// <summary>
    /// Computes how far the union of the moved buttons can shift before leaving the root. With the
    /// root spanning x 0..1920 and the union spanning 100..300, folgaMinima.x is -100 and
    /// folgaMaxima.x is 1620. Then it records the dragged key's stored offset and the mouse start.
    /// </summary>
    private void PrepararArrasto(string botao, IEnumerable<VisualElement> movidos, Vector2 ponto)
    {
        Rect juntos = Uniao(movidos.Select(m => m.worldBound));
        Rect tela = raiz.worldBound;
        folgaMinima = new Vector2(tela.xMin - juntos.xMin, tela.yMin - juntos.yMin);
        folgaMaxima = new Vector2(tela.xMax - juntos.xMax, tela.yMax - juntos.yMax);
        chaveArrastada = Chave(botao);
        inicioDoDeslocamento = Guardado(chaveArrastada);
        inicioDoMouse = ponto;
    }

    private void SeloApertado(Mouse mouse, Vector2 ponto)
    {
        if (mouse == null || !mouse.leftButton.isPressed)
        {
            apertouNoSelo = false;
            if (arrastando)
            {
                Soltar();
                return;
            }
            if (!jaClicado)
            {
                dados.Clicados.Add(conjunto);
                PintarSelo();
                Gravar();
            }
            Mudar((Estado)(((int)Atual + 1) % 3));
            return;
        }
        if (!arrastando && Atual == Estado.Todos && !float.IsNaN(ponto.x) && Vector2.Distance(ponto, inicioDoMouse) > LimiarDoArrasto)
            arrastando = true;
        if (arrastando)
            Arrastar(mouse, ponto);
    }

    /// <summary>
    /// Releasing the button ends the drag through Soltar. Frames with no mouse position keep the
    /// last offset.
    /// </summary>
    private void Arrastar(Mouse mouse, Vector2 ponto)
    {
        if (mouse == null || !mouse.leftButton.isPressed)
        {
            Soltar();
            return;
        }
        if (float.IsNaN(ponto.x))
            return;
        // The movement is clamped per axis to the room left at drag start. Each range is widened
        // to include zero, so buttons already beyond an edge do not jump. With folgaMinima.x =
        // -100, a move of -250 becomes -100.
        Vector2 movido = ponto - inicioDoMouse;
        movido.x = Mathf.Clamp(movido.x, Mathf.Min(folgaMinima.x, 0f), Mathf.Max(folgaMaxima.x, 0f));
        movido.y = Mathf.Clamp(movido.y, Mathf.Min(folgaMinima.y, 0f), Mathf.Max(folgaMaxima.y, 0f));
        // Offsets change only in memory while dragging; Soltar writes the file once at the end.
        guardados[chaveArrastada] = inicioDoDeslocamento + movido;
        Aplicar();
    }

    /// <summary>
    /// Does nothing unless a drag is active, so the file is rewritten only once per drag.
    /// </summary>
    private void Soltar()
    {
        if (!arrastando)
            return;
        arrastando = false;
        Gravar();
        Vector2 onde = Guardado(chaveArrastada);
        log($"cadeado: {chaveArrastada} em {onde.x:0},{onde.y:0}");
    }

    /// <summary>
    /// Checks at each button's centre what the panel would pick. A button counts as in front when
    /// the pick lands inside it, on the badge, or on a small shared ancestor (see DaMesmaTela).
    /// Unscaled time keeps the throttle working while the game is paused.
    /// </summary>
    private bool AlgumBotaoNaFrente()
    {
        float agora = Time.unscaledTime;
        if (agora < proximaConferenciaDaFrente)
            return botaoNaFrente;
        proximaConferenciaDaFrente = agora + SegundosEntreConferenciasDaFrente;
        botaoNaFrente = botoes.Any(b =>
        {
            VisualElement tocado;
            try
            {
                tocado = raiz.panel.Pick(b.Item2.worldBound.center);
            }
            catch
            {
                return false;
            }
            return tocado != null && (Dentro(tocado, b.Item2) || Dentro(tocado, selo) || DaMesmaTela(tocado, b.Item2));
        });
        return botaoNaFrente;
    }

    // O que cobre o botão é da mesma tela se for parente dele e não ocupar metade da tela.
    private bool DaMesmaTela(VisualElement tocado, VisualElement botao)
    {
        // Native pointers of the button's ancestors are collected first, then the walk from the
        // picked element stops at the first shared ancestor. With a root 1080 tall, a shared
        // ancestor 400 tall passes; a full-screen layer whose only shared ancestor is the root
        // fails.
        HashSet<nint> acima = new();
        for (VisualElement e = botao; e != null; e = e.hierarchy.parent)
            acima.Add(e.Pointer);
        for (VisualElement e = tocado; e != null; e = e.hierarchy.parent)
        {
            if (acima.Contains(e.Pointer))
                return e.worldBound.height < raiz.worldBound.height * FracaoDaTelaDeOutraTela;
        }
        return false;
    }

    /// <summary>
    /// Walks up from the picked element and compares native pointers, so two wrappers around the
    /// same UI element still match.
    /// </summary>
    private static bool Dentro(VisualElement tocado, VisualElement alvo)
    {
        for (VisualElement e = tocado; e != null; e = e.hierarchy.parent)
        {
            if (e.Pointer == alvo.Pointer)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Climbs to the element carrying the "unity-ui-document__root" class, or to the top of the
    /// hierarchy when none has it.
    /// </summary>
    private bool Montar(VisualElement umBotao)
    {
        VisualElement topo = umBotao;
        while (topo.hierarchy.parent != null && !topo.ClassListContains("unity-ui-document__root"))
            topo = topo.hierarchy.parent;

        // The overlay is reused only when the root is unchanged and the overlay layer is still
        // attached to it; otherwise everything is rebuilt.
        if (camada != null && raiz?.Pointer == topo.Pointer && camada.hierarchy.parent?.Pointer == topo.Pointer)
            return true;

        camada?.RemoveFromHierarchy();
        selo?.RemoveFromHierarchy();
        dica?.RemoveFromHierarchy();
        raiz = topo;

        // Stretches over the whole root and ignores picking, so outlines never catch clicks. The
        // managed draw method is converted into an IL2CPP delegate for generateVisualContent.
        camada = new VisualElement { name = "talvorio-cadeado-contornos", pickingMode = PickingMode.Ignore };
        camada.style.position = Position.Absolute;
        camada.style.left = 0f;
        camada.style.top = 0f;
        camada.style.right = 0f;
        camada.style.bottom = 0f;
        camada.generateVisualContent = DelegateSupport.ConvertDelegate<Il2CppSystem.Action<MeshGenerationContext>>(new Action<MeshGenerationContext>(DesenharContornos));

        // Starts hidden and unpickable; Aparecer switches picking on once the badge is more than
        // half visible.
        selo = new VisualElement { name = "talvorio-cadeado", pickingMode = PickingMode.Ignore };
        selo.style.position = Position.Absolute;
        selo.style.width = LadoDoSelo;
        selo.style.height = LadoDoSelo;
        selo.style.borderTopLeftRadius = LadoDoSelo / 2f;
        selo.style.borderTopRightRadius = LadoDoSelo / 2f;
        selo.style.borderBottomLeftRadius = LadoDoSelo / 2f;
        selo.style.borderBottomRightRadius = LadoDoSelo / 2f;
        selo.style.borderTopWidth = 1f;
        selo.style.borderBottomWidth = 1f;
        selo.style.borderLeftWidth = 1f;
        selo.style.borderRightWidth = 1f;
        selo.style.alignItems = Align.Center;
        selo.style.justifyContent = Justify.Center;
        selo.style.display = DisplayStyle.None;

        icone = new VisualElement { pickingMode = PickingMode.Ignore };
        icone.style.width = LadoDoIcone;
        icone.style.height = LadoDoIcone;
        icone.generateVisualContent = DelegateSupport.ConvertDelegate<Il2CppSystem.Action<MeshGenerationContext>>(new Action<MeshGenerationContext>(DesenharIcone));
        selo.hierarchy.Add(icone);

        dica = new VisualElement { name = "talvorio-cadeado-dica", pickingMode = PickingMode.Ignore };
        dica.style.position = Position.Absolute;
        dica.style.minWidth = 190f;
        dica.style.maxWidth = 250f;
        dica.style.paddingLeft = 11f;
        dica.style.paddingRight = 11f;
        dica.style.paddingTop = 8f;
        dica.style.paddingBottom = 9f;
        dica.style.backgroundColor = FundoDaDica;
        dica.style.borderTopWidth = 1f;
        dica.style.borderBottomWidth = 1f;
        dica.style.borderLeftWidth = 1f;
        dica.style.borderRightWidth = 1f;
        dica.style.display = DisplayStyle.None;
        dicaTitulo = Texto(13f, 0f);
        dicaComo = Texto(12f, 3f);
        dicaRepor = Texto(11.5f, 5f);
        dicaRepor.style.unityFontStyleAndWeight = FontStyle.Italic;
        dica.hierarchy.Add(dicaTitulo);
        dica.hierarchy.Add(dicaComo);
        dica.hierarchy.Add(dicaRepor);

        // Adding the tooltip last draws it above the outlines and the badge.
        raiz.hierarchy.Add(camada);
        raiz.hierarchy.Add(selo);
        raiz.hierarchy.Add(dica);
        // Resetting the fade, the outline signature and the font flag makes the first frame on a
        // new root repaint outlines and copy the font again.
        opacidade = 0f;
        assinaturaDoContorno = 0;
        fonteCopiada = false;
        PintarSelo();
        return true;
    }

    /// <summary>
    /// Tooltip lines wrap, ignore picking and take a top margin to space them from the line above.
    /// </summary>
    private static TextElement Texto(float tamanho, float acima) => new SIText
    {
        pickingMode = PickingMode.Ignore,
        style = { fontSize = tamanho, marginTop = acima, whiteSpace = WhiteSpace.Normal },
    };

    /// <summary>
    /// Runs once per mount and only with an attached model. The flag is set before the attempt, so
    /// a failing copy is not retried every frame.
    /// </summary>
    private void CopiarFonte(TextElement modelo)
    {
        if (fonteCopiada || modelo?.panel == null)
            return;
        fonteCopiada = true;
        try
        {
            FontDefinition fonte = modelo.resolvedStyle.unityFontDefinition;
            dicaTitulo.style.unityFontDefinition = fonte;
            dicaComo.style.unityFontDefinition = fonte;
            dicaRepor.style.unityFontDefinition = fonte;
        }
        catch
        {
        }
    }

    /// <summary>
    /// Never-clicked sets get a red badge with a light-red border; unlocked sets a cream badge;
    /// locked sets a dark badge with a faint cream border. The icon is repainted because its stroke
    /// colour follows the state.
    /// </summary>
    private void PintarSelo()
    {
        if (selo == null)
            return;
        selo.style.backgroundColor = !jaClicado ? Vermelho : Destrancado ? Creme : FundoDoSelo;
        Color borda = !jaClicado ? VermelhoClaro : Destrancado ? Creme : Alfa(Creme, 0.35f);
        selo.style.borderTopColor = borda;
        selo.style.borderBottomColor = borda;
        selo.style.borderLeftColor = borda;
        selo.style.borderRightColor = borda;
        Color bordaDaDica = Alfa(Creme, 0.22f);
        dica.style.borderTopColor = bordaDaDica;
        dica.style.borderBottomColor = bordaDaDica;
        dica.style.borderLeftColor = bordaDaDica;
        dica.style.borderRightColor = bordaDaDica;
        dicaTitulo.style.color = Creme;
        dicaComo.style.color = Alfa(Creme, 0.72f);
        dicaRepor.style.color = Ouro;
        icone.MarkDirtyRepaint();
    }

    // O selo fica no canto de cima do último botão, sem sair da tela.
    private Rect PosicionarSelo()
    {
        // With the last button's right edge at 500 and its top at 200, the corner is (491, 189),
        // then clamped so the whole badge stays inside the root.
        Rect ultimo = botoes[botoes.Count - 1].Item2.worldBound;
        // A button without layout yet leaves the badge where it is and returns an empty rectangle,
        // which contains no point.
        if (float.IsNaN(ultimo.xMax) || ultimo.width < 1f)
            return Rect.zero;
        Vector2 canto = new(ultimo.xMax + SeloParaFora - LadoDoSelo, ultimo.yMin - SeloParaCima);
        Rect tela = raiz.worldBound;
        canto.x = Mathf.Clamp(canto.x, tela.xMin, tela.xMax - LadoDoSelo);
        canto.y = Mathf.Clamp(canto.y, tela.yMin, tela.yMax - LadoDoSelo);
        // The style needs root-local coordinates, while the returned rectangle stays in world
        // coordinates for hover tests against the mouse point.
        Vector2 local = raiz.WorldToLocal(canto);
        if (Mathf.Abs(selo.resolvedStyle.left - local.x) > 0.5f)
            selo.style.left = local.x;
        if (Mathf.Abs(selo.resolvedStyle.top - local.y) > 0.5f)
            selo.style.top = local.y;
        return new Rect(canto.x, canto.y, LadoDoSelo, LadoDoSelo);
    }

    /// <summary>
    /// Stops once the fade reaches its target and the display matches it. Otherwise it steps by
    /// deltaTime / 0.15, so a full fade takes 0.15 s whatever the time scale.
    /// </summary>
    private void Aparecer(bool visivel)
    {
        float alvo = visivel ? 1f : 0f;
        if (Mathf.Approximately(opacidade, alvo) && (alvo == 0f) == (selo.resolvedStyle.display == DisplayStyle.None))
            return;
        opacidade = Mathf.MoveTowards(opacidade, alvo, Time.unscaledDeltaTime / SegundosParaAparecer);
        selo.style.opacity = opacidade;
        selo.style.display = opacidade > 0f ? DisplayStyle.Flex : DisplayStyle.None;
        selo.pickingMode = opacidade > 0.5f ? PickingMode.Position : PickingMode.Ignore;
    }

    /// <summary>
    /// Texts are assigned only when they change, and the reset hint appears only while unlocked.
    /// </summary>
    private void MostrarDica(bool mostrar, Rect lugarDoSelo)
    {
        if (!mostrar)
        {
            if (dica.resolvedStyle.display != DisplayStyle.None)
                dica.style.display = DisplayStyle.None;
            return;
        }

        (string titulo, string como) = Atual switch
        {
            Estado.Todos => (Dica.Todos, Dica.TodosComo),
            Estado.Um => (Dica.Um, Dica.UmComo),
            _ => (Dica.Bloqueado, Dica.BloqueadoComo),
        };
        if (dicaTitulo.text != titulo)
            dicaTitulo.text = titulo;
        if (dicaComo.text != como)
            dicaComo.text = como;
        string repor = Destrancado ? Dica.Repor : "";
        if (dicaRepor.text != repor)
            dicaRepor.text = repor;
        dicaRepor.style.display = Destrancado ? DisplayStyle.Flex : DisplayStyle.None;

        // Placed 4 units left of the badge and 8 below it, then shifted left so its right edge
        // stays 4 units inside the root; this waits until both widths are resolved, since they are
        // NaN before first layout.
        Vector2 lugar = raiz.WorldToLocal(new Vector2(lugarDoSelo.xMin - 4f, lugarDoSelo.yMax + 8f));
        float largura = dica.resolvedStyle.width;
        float limite = raiz.resolvedStyle.width - 4f;
        if (!float.IsNaN(largura) && !float.IsNaN(limite))
            lugar.x = Mathf.Min(lugar.x, limite - largura);
        dica.style.left = lugar.x;
        dica.style.top = lugar.y;
        dica.style.display = DisplayStyle.Flex;
    }

    // Só redesenha os contornos quando o estado ou a posição de algum botão muda.
    private void Contornar()
    {
        // Locked, the signature is just 1, so one repaint clears the outlines. Unlocked, each
        // button's rectangle is mixed in at half-unit precision, so moving or resizing a button
        // triggers a repaint.
        int assinatura = (int)Atual + 1;
        if (Destrancado)
        {
            foreach ((string, VisualElement) botao in botoes)
            {
                Rect r = botao.Item2.worldBound;
                assinatura = HashCode.Combine(assinatura, Mathf.RoundToInt(r.x * 2f), Mathf.RoundToInt(r.y * 2f), Mathf.RoundToInt(r.width * 2f), Mathf.RoundToInt(r.height * 2f));
            }
        }
        if (assinatura == assinaturaDoContorno)
            return;
        assinaturaDoContorno = assinatura;
        camada.MarkDirtyRepaint();
    }

    private void DesenharContornos(MeshGenerationContext ctx)
    {
        if (!Destrancado || botoes.Count == 0 || camada.panel == null)
            return;
        Painter2D p = ctx.painter2D;
        p.strokeColor = Alfa(Creme, 0.7f);
        p.lineWidth = 1f;
        p.BeginPath();
        if (Atual == Estado.Todos)
        {
            Tracejar(p, Expandir(Uniao(botoes.Select(b => b.Item2.worldBound)), FolgaDoGrupo, 5f));
        }
        else
        {
            foreach ((string, VisualElement) botao in botoes)
                Tracejar(p, Expandir(botao.Item2.worldBound, FolgaDoBotao, FolgaDoBotao));
        }
        p.Stroke();
    }

    /// <summary>
    /// Converts the world rectangle to layer coordinates, then draws 4-unit dashes with 3-unit gaps
    /// along each side, cutting the last one at the corner. A 20-unit side gets dashes at 0–4, 7–11
    /// and 14–18.
    /// </summary>
    private void Tracejar(Painter2D p, Rect mundo)
    {
        if (float.IsNaN(mundo.xMin))
            return;
        Vector2 min = camada.WorldToLocal(mundo.min);
        Vector2 max = camada.WorldToLocal(mundo.max);
        Vector2[] cantos = { new(min.x, min.y), new(max.x, min.y), new(max.x, max.y), new(min.x, max.y) };
        for (int lado = 0; lado < 4; lado++)
        {
            Vector2 de = cantos[lado];
            Vector2 ate = cantos[(lado + 1) % 4];
            float comprimento = Vector2.Distance(de, ate);
            // The divisor is floored so a zero-length side does not divide by zero.
            Vector2 direcao = (ate - de) / Mathf.Max(comprimento, 0.001f);
            for (float i = 0f; i < comprimento; i += Traco + Vao)
            {
                p.MoveTo(de + direcao * i);
                p.LineTo(de + direcao * Mathf.Min(i + Traco, comprimento));
            }
        }
    }

    // O cadeado numa grade de 24x24: a alça fechada, aberta ou bem aberta conforme o estado.
    private void DesenharIcone(MeshGenerationContext ctx)
    {
        // Maps the 24-unit grid onto the icon's content box; at an 11-unit box one grid unit is
        // about 0.46 units.
        Rect r = icone.contentRect;
        if (r.width < 4f)
            return;
        float escala = r.width / 24f;
        Vector2 P(float x, float y) => new(r.x + x * escala, r.y + y * escala);
        Func<float, float, Vector2> ponto = P;

        Painter2D p = ctx.painter2D;
        p.strokeColor = Destrancado ? Tinta : Creme;
        p.lineWidth = 2.2f * escala;
        p.lineCap = LineCap.Round;
        p.lineJoin = LineJoin.Round;

        // The body is a rectangle from x 4.5 to 19.5 and y 11 to 21 with corners of radius 2, each
        // corner drawn as an arc between straight edges.
        p.BeginPath();
        p.MoveTo(P(6.5f, 11f));
        p.LineTo(P(17.5f, 11f));
        Arco(p, ponto, 17.5f, 13f, 2f, 270f, 360f);
        p.LineTo(P(19.5f, 19f));
        Arco(p, ponto, 17.5f, 19f, 2f, 0f, 90f);
        p.LineTo(P(6.5f, 21f));
        Arco(p, ponto, 6.5f, 19f, 2f, 90f, 180f);
        p.LineTo(P(4.5f, 13f));
        Arco(p, ponto, 6.5f, 13f, 2f, 180f, 270f);
        p.ClosePath();
        p.Stroke();

        p.BeginPath();
        switch (Atual)
        {
            case Estado.Todos:
                p.MoveTo(P(8f, 11f));
                p.LineTo(P(8f, 5f));
                Arco(p, ponto, 12f, 5f, 4f, 180f, 360f);
                p.LineTo(P(16f, 7.5f));
                break;
            case Estado.Um:
                p.MoveTo(P(8f, 11f));
                p.LineTo(P(8f, 6f));
                Arco(p, ponto, 12f, 6f, 4f, 180f, 335f);
                break;
            default:
                p.MoveTo(P(8f, 11f));
                p.LineTo(P(8f, 7.5f));
                Arco(p, ponto, 12f, 7.5f, 4f, 180f, 360f);
                p.LineTo(P(16f, 11f));
                break;
        }
        p.Stroke();
    }

    /// <summary>
    /// Continues the current path with 8 straight segments from angle de to angle ate, in degrees.
    /// Because panel y grows downward, sweeping 180 to 360 passes over the top of the circle.
    /// </summary>
    private static void Arco(Painter2D p, Func<float, float, Vector2> P, float cx, float cy, float raio, float de, float ate)
    {
        for (int i = 1; i <= 8; i++)
        {
            float angulo = (de + (ate - de) * i / 8f) * Mathf.Deg2Rad;
            p.LineTo(P(cx + raio * Mathf.Cos(angulo), cy + raio * Mathf.Sin(angulo)));
        }
    }

    /// <summary>
    /// Skips rectangles without layout or under 1 unit wide; if none remain it returns a NaN
    /// rectangle, which Expandir passes through and Contains never matches.
    /// </summary>
    private static Rect Uniao(IEnumerable<Rect> retangulos)
    {
        float xMin = float.MaxValue;
        float yMin = float.MaxValue;
        float xMax = float.MinValue;
        float yMax = float.MinValue;
        foreach (Rect r in retangulos)
        {
            if (float.IsNaN(r.xMin) || r.width < 1f)
                continue;
            xMin = Mathf.Min(xMin, r.xMin);
            yMin = Mathf.Min(yMin, r.yMin);
            xMax = Mathf.Max(xMax, r.xMax);
            yMax = Mathf.Max(yMax, r.yMax);
        }
        return xMax < xMin ? new Rect(float.NaN, float.NaN, 0f, 0f) : Rect.MinMaxRect(xMin, yMin, xMax, yMax);
    }

    private static Rect Expandir(Rect r, float x, float y) =>
        float.IsNaN(r.xMin) ? r : Rect.MinMaxRect(r.xMin - x, r.yMin - y, r.xMax + x, r.yMax + y);

    private static Color Alfa(Color c, float a) => new(c.r, c.g, c.b, a);

    /// <summary>
    /// Reads marker lines and "key=x;y" lines. The last '=' splits key from value, and numbers use
    /// the invariant culture; malformed lines are skipped, and a read error is logged, keeping
    /// whatever was already parsed.
    /// </summary>
    private void Carregar()
    {
        try
        {
            if (!File.Exists(arquivo))
                return;
            foreach (string linha in File.ReadAllLines(arquivo))
            {
                if (linha == LinhaDeJaClicado)
                {
                    dados.TodosClicados = true;
                }
                else if (linha.StartsWith(LinhaDeJaClicado + "|", StringComparison.Ordinal))
                {
                    dados.Clicados.Add(linha.Substring(LinhaDeJaClicado.Length + 1));
                }
                else
                {
                    int igual = linha.LastIndexOf('=');
                    if (igual <= 0)
                        continue;
                    string[] partes = linha.Substring(igual + 1).Split(';');
                    if (partes.Length == 2
                        && float.TryParse(partes[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
                        && float.TryParse(partes[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float y))
                        guardados[linha.Substring(0, igual)] = new Vector2(x, y);
                }
            }
        }
        catch (Exception e)
        {
            log("cadeado: posições não lidas de " + arquivo + ": " + e.Message);
        }
    }

    private void Gravar()
    {
        try
        {
            // Zero offsets are left out, so a button dragged back exactly to its default
            // disappears from the file. The whole file is rewritten, with marker lines before
            // positions.
            IEnumerable<string> posicoes = guardados
                .Where(g => g.Value != Vector2.zero)
                .Select(g => $"{g.Key}={g.Value.x.ToString("0.#", CultureInfo.InvariantCulture)};{g.Value.y.ToString("0.#", CultureInfo.InvariantCulture)}");
            IEnumerable<string> clicados = dados.Clicados.Select(c => LinhaDeJaClicado + "|" + c);
            if (dados.TodosClicados)
                clicados = clicados.Prepend(LinhaDeJaClicado);
            File.WriteAllLines(arquivo, clicados.Concat(posicoes));
        }
        catch (Exception e)
        {
            log("cadeado: posições não gravadas em " + arquivo + ": " + e.Message);
        }
    }

    private static readonly Color Vermelho = new(0.82f, 0.13f, 0.17f);
    private static readonly Color VermelhoClaro = new(0.96f, 0.45f, 0.45f);
    private static readonly Color Creme = new(0.937f, 0.902f, 0.824f);
    private static readonly Color FundoDoSelo = new(0.118f, 0.129f, 0.161f);
    private static readonly Color Tinta = new(0.082f, 0.075f, 0.059f);
    private static readonly Color FundoDaDica = new(0.118f, 0.129f, 0.161f, 0.98f);
    private static readonly Color Ouro = new(0.796f, 0.714f, 0.408f, 0.9f);

    // Um só conjunto de dados por arquivo, dividido por todos os cadeados que o usam.
    private static readonly Dictionary<string, Arquivo> arquivos = new();

    /// <summary>
    /// Only the sets built here exist, since the constructor is private; each holds the title and
    /// hint for the three states plus the reset hint.
    /// </summary>
    public sealed class Textos
    {
        public readonly string Bloqueado;
        public readonly string BloqueadoComo;
        public readonly string Todos;
        public readonly string TodosComo;
        public readonly string Um;
        public readonly string UmComo;
        public readonly string Repor;

        private Textos(string bloqueado, string bloqueadoComo, string todos, string todosComo, string um, string umComo, string repor)
        {
            Bloqueado = bloqueado;
            BloqueadoComo = bloqueadoComo;
            Todos = todos;
            TodosComo = todosComo;
            Um = um;
            UmComo = umComo;
            Repor = repor;
        }

        public static readonly Textos Portugues = new("Bloqueado", "Clique para mover os botões.", "A mover todos", "Arraste qualquer botão. Clique outra vez para mover um de cada vez.", "A mover um de cada vez", "Arraste o botão que quiser. Clique outra vez para bloquear.", "Botão direito: Repor");

        public static readonly Textos Ingles = new("Locked", "Click to move the buttons.", "Moving all", "Drag any button. Click again to move them one at a time.", "Moving one at a time", "Drag the button you want. Click again to lock.", "Right-click: Reset");

        /// <summary>
        /// Each entry lists the game language names that select a set of texts; DoIdioma compares
        /// them after SoLetras normalisation.
        /// </summary>
        internal static readonly (string[] Nomes, Textos Dica)[] PorIdioma =
        {
            (new[] { "portuguese", "portuguese_portugal", "european_portuguese", "português", "portugues" }, Portugues),
            (new[] { "english", "english_uk", "british_english", "english_us", "english_usa", "american_english", "us_english" }, Ingles),
            (new[] { "spanish_latam", "spanish_latin_america", "spanish_latin_american", "latin_american" },
                new Textos("Bloqueado", "Haz clic para mover los botones.", "Moviendo todos", "Arrastra cualquier botón. Vuelve a hacer clic para moverlos uno por uno.", "Moviendo uno por uno", "Arrastra el botón que quieras. Vuelve a hacer clic para bloquear.", "Clic derecho: Restablecer")),
            (new[] { "spanish", "spanish_spain", "spanish_es", "castilian", "castellano", "español", "espanol" },
                new Textos("Bloqueado", "Haz clic para mover los botones.", "Moviendo todos", "Arrastra cualquier botón. Vuelve a hacer clic para moverlos de uno en uno.", "Moviendo de uno en uno", "Arrastra el botón que quieras. Vuelve a hacer clic para bloquear.", "Clic derecho: Restaurar")),
            (new[] { "french", "french_france", "français", "francais" },
                new Textos("Verrouillé", "Cliquez pour déplacer les boutons.", "Déplacement groupé", "Faites glisser n'importe quel bouton. Cliquez de nouveau pour les déplacer un par un.", "Déplacement un par un", "Faites glisser le bouton voulu. Cliquez de nouveau pour verrouiller.", "Clic droit : Réinitialiser")),
            (new[] { "german", "deutsch" },
                new Textos("Gesperrt", "Klicken, um die Schaltflächen zu verschieben.", "Alle verschieben", "Eine beliebige Schaltfläche ziehen. Erneut klicken, um sie einzeln zu verschieben.", "Einzeln verschieben", "Die gewünschte Schaltfläche ziehen. Erneut klicken, um zu sperren.", "Rechtsklick: Zurücksetzen")),
            (new[] { "italian", "italiano" },
                new Textos("Bloccato", "Fai clic per spostare i pulsanti.", "Sposta tutti", "Trascina un pulsante qualsiasi. Fai di nuovo clic per spostarli uno alla volta.", "Uno alla volta", "Trascina il pulsante che vuoi. Fai di nuovo clic per bloccare.", "Clic destro: Resetta")),
            (new[] { "dutch", "nederlands" },
                new Textos("Vergrendeld", "Klik om de knoppen te verplaatsen.", "Alles verplaatsen", "Sleep een willekeurige knop. Klik opnieuw om ze één voor één te verplaatsen.", "Eén voor één", "Sleep de knop die je wilt. Klik opnieuw om te vergrendelen.", "Rechtermuisknop: Herstellen")),
            (new[] { "danish", "dansk" },
                new Textos("Låst", "Klik for at flytte knapperne.", "Flytter alle", "Træk en vilkårlig knap. Klik igen for at flytte dem én ad gangen.", "Én ad gangen", "Træk den knap, du vil. Klik igen for at låse.", "Højreklik: Nulstil")),
            (new[] { "norwegian", "norsk", "norwegian_bokmal", "bokmal", "bokmål" },
                new Textos("Låst", "Klikk for å flytte knappene.", "Flytter alle", "Dra en hvilken som helst knapp. Klikk igjen for å flytte dem én om gangen.", "Én om gangen", "Dra knappen du vil. Klikk igjen for å låse.", "Høyreklikk: Tilbakestill")),
            (new[] { "swedish", "svenska" },
                new Textos("Låst", "Klicka för att flytta knapparna.", "Flyttar alla", "Dra valfri knapp. Klicka igen för att flytta dem en i taget.", "En i taget", "Dra den knapp du vill. Klicka igen för att låsa.", "Högerklick: Återställ")),
            (new[] { "polish", "polski" },
                new Textos("Zablokowane", "Kliknij, aby przesuwać przyciski.", "Przesuwanie wszystkich", "Przeciągnij dowolny przycisk. Kliknij ponownie, aby przesuwać je pojedynczo.", "Pojedynczo", "Przeciągnij wybrany przycisk. Kliknij ponownie, aby zablokować.", "Prawy przycisk: Resetuj")),
            (new[] { "russian", "русский" },
                new Textos("Заблокировано", "Нажмите, чтобы перемещать кнопки.", "Перемещение всех", "Перетащите любую кнопку. Нажмите ещё раз, чтобы перемещать их по одной.", "По одной", "Перетащите нужную кнопку. Нажмите ещё раз, чтобы заблокировать.", "Правый клик: Сброс")),
            (new[] { "turkish", "türkçe", "turkce" },
                new Textos("Kilitli", "Düğmeleri taşımak için tıklayın.", "Hepsi taşınıyor", "Herhangi bir düğmeyi sürükleyin. Tek tek taşımak için yeniden tıklayın.", "Tek tek", "İstediğiniz düğmeyi sürükleyin. Kilitlemek için yeniden tıklayın.", "Sağ tık: Sıfırla")),
            (new[] { "greek", "ελληνικά" },
                new Textos("Κλειδωμένο", "Κάντε κλικ για να μετακινήσετε τα κουμπιά.", "Μετακίνηση όλων", "Σύρετε οποιοδήποτε κουμπί. Κάντε ξανά κλικ για να τα μετακινείτε ένα-ένα.", "Ένα-ένα", "Σύρετε το κουμπί που θέλετε. Κάντε ξανά κλικ για κλείδωμα.", "Δεξί κλικ: Επαναφορά")),
            (new[] { "arabic", "العربية" },
                new Textos("مغلق", "انقر لتحريك الأزرار.", "تحريك الكل", "اسحب أي زر. انقر مرة أخرى لتحريكها واحدًا تلو الآخر.", "واحدًا تلو الآخر", "اسحب الزر الذي تريده. انقر مرة أخرى للقفل.", "النقر الأيمن: إعادة تعيين")),
            (new[] { "japanese", "日本語" },
                new Textos("ロック", "クリックするとボタンを動かせます。", "すべて移動", "どのボタンでもドラッグできます。もう一度クリックすると1つずつ移動します。", "1つずつ移動", "動かしたいボタンをドラッグします。もう一度クリックするとロックします。", "右クリック：リセット")),
            (new[] { "korean", "한국어" },
                new Textos("잠김", "클릭하면 버튼을 옮길 수 있습니다.", "모두 이동", "아무 버튼이나 드래그하세요. 다시 클릭하면 하나씩 옮깁니다.", "하나씩 이동", "원하는 버튼을 드래그하세요. 다시 클릭하면 잠급니다.", "오른쪽 클릭: 초기화")),
            (new[] { "chinese", "simplified_chinese", "chinese_simplified", "schinese", "简体中文" },
                new Textos("已锁定", "点击即可移动按钮。", "整体移动", "拖动任意按钮。再次点击可逐个移动。", "逐个移动", "拖动要移动的按钮。再次点击即可锁定。", "右键：重置")),
            (new[] { "indonesian", "bahasa_indonesia", "bahasa" },
                new Textos("Terkunci", "Klik untuk memindahkan tombol.", "Memindahkan semua", "Seret tombol mana saja. Klik lagi untuk memindahkan satu per satu.", "Satu per satu", "Seret tombol yang Anda inginkan. Klik lagi untuk mengunci.", "Klik kanan: Atur ulang")),
        };
    }

    /// <summary>
    /// One file's contents: the global clicked flag, offsets by full key and the names of sets
    /// already clicked.
    /// </summary>
    private sealed class Arquivo
    {
        public bool TodosClicados;
        public readonly Dictionary<string, Vector2> Posicoes = new();
        public readonly HashSet<string> Clicados = new();
    }

    /// <summary>
    /// The numeric values matter: SeloApertado cycles with (value + 1) % 3 and Contornar mixes the
    /// value into its signature.
    /// </summary>
    public enum Estado
    {
        Bloqueado = 0,
        Todos = 1,
        Um = 2,
    }
}
