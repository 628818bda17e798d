/*
 * Holds every user-visible text of the seven-step installer in two read-only sets, Portuguese and
 * English, built by the private Pt and En factories and handed out through For. Each property is
 * assigned once in an object initializer, so both factories must set the same members; a member
 * left out in one language stays null. Several entries are composite-format templates whose {n}
 * placeholders the caller fills. The step title and subtitle arrays are indexed directly by step
 * number, with slot 0 left blank. Validate walks the public properties of both sets by reflection
 * and reports any string that is null or empty and any string array that breaks the eight-slot
 * layout.
 */
using System.Collections.Generic;

namespace InstaladorBeldafen.Functions
{
    /// <summary>
    /// Strings de UI localizadas (PT/EN). Cada Lang resolve para uma destas instâncias imutáveis.
    /// </summary>
    public sealed class UiStrings
    {
        // ── Geral ──
        public string WindowTitle { get; private set; }
        /// <summary>
        /// The arrow glyphs in the button captions are part of the text, and the En values carry
        /// the same glyphs in the same places, so both blocks must be edited together.
        /// </summary>
        public string BtnCancel { get; private set; }
        public string BtnBack { get; private set; }
        public string BtnNext { get; private set; }
        public string BtnInstall { get; private set; }
        public string BtnInstalling { get; private set; }
        public string BtnClose { get; private set; }
        public string SkipToStep4 { get; private set; }
        /// <summary>
        /// The single placeholder {0} takes the step number. The total of 7 is literal text in both
        /// languages and agrees with the seven filled slots Validate demands in StepTitles and
        /// StepSubtitles.
        /// </summary>
        public string StepNumTemplate { get; private set; }            // "Passo {0} / 7"
        /// <summary>
        /// Read by step number directly, so step 1 uses slot 1. Adding a step means growing both
        /// arrays in both languages, changing the literal 7 in StepNumTemplate, and changing the
        /// length 8 and the loop bound in Validate.
        /// </summary>
        public string[] StepTitles { get; private set; }              // [0]"", [1..7] títulos dos passos
        /// <summary>
        /// Same eight-slot layout as StepTitles; for example StepSubtitles[6] is the
        /// transport-services subtitle, marked optional in both languages.
        /// </summary>
        public string[] StepSubtitles { get; private set; }           // [0]"", [1..7] subtítulos dos passos

        // ── Passo 1: Bem-vindo ──
        public string Step1_Welcome { get; private set; }
        /// <summary>
        /// The OS and network OK lines end with a check mark, while their problem counterparts give
        /// the reason or recommendation in parentheses.
        /// </summary>
        public string Step1_SysCheckTitle { get; private set; }
        public string Step1_OsOkTemplate { get; private set; }       // com {0}=versão, {1}=build
        public string Step1_OsOldTemplate { get; private set; }      // com {0}=build
        public string Step1_NetOk { get; private set; }
        public string Step1_NetMissing { get; private set; }
        public string Step1_BrowserOkTemplate { get; private set; }  // com {0}=nome do browser
        public string Step1_BrowserMissing { get; private set; }
        /// <summary>
        /// Takes the browser name in {0}, like Step1_BrowserOkTemplate. It ends with a colon that
        /// introduces the supported browsers, and the three download captions below are the entries
        /// of that kind defined here.
        /// </summary>
        public string Step1_BrowserUnsupportedTemplate { get; private set; } // com {0}=nome do browser
        /// <summary>
        /// The download captions start with a ↓ glyph in both languages, and only the verb differs
        /// between Pt and En.
        /// </summary>
        public string Step1_DownloadEdge { get; private set; }
        public string Step1_DownloadChrome { get; private set; }
        public string Step1_DownloadFirefox { get; private set; }
        public string Step1_Info { get; private set; }

        // ── Passo 2: Selecionar Impressora ──
        public string Step2_Intro { get; private set; }
        /// <summary>
        /// The numbered headings "1." and "2." are part of the text and put the printer choice
        /// before the paper choice; Step2_SelectPrinterFirst is worded for the paper part when no
        /// printer has been chosen.
        /// </summary>
        public string Step2_PrinterTitle { get; private set; }
        public string Step2_BtnRefresh { get; private set; }
        public string Step2_PaperTitle { get; private set; }
        public string Step2_SelectPrinterFirst { get; private set; }
        public string Step2_Hint { get; private set; }
        /// <summary>
        /// Two placeholders: {0} is the width and {1} the length, both in millimetres, since the
        /// text appends mm after each.
        /// </summary>
        public string Step2_DimensionsTemplate { get; private set; } // com {0}=width, {1}=length
        /// <summary>
        /// Status lines begin with two spaces and a ⚠ or ✓ glyph. The supported widths 57, 58, 72,
        /// 76 and 80 mm, the 100–500 mm length range and the 210 mm ideal are literal text here and
        /// in the En block, so both must change together.
        /// </summary>
        public string Step2_WidthUnsupported { get; private set; }
        public string Step2_LengthIdeal { get; private set; }
        public string Step2_LengthDiscouraged { get; private set; }
        public string Step2_LengthUnsupported { get; private set; }
        /// <summary>
        /// The incompatible-paper texts are pieces of one message. Intro ends with two line breaks
        /// and ContinueQuestion starts with one, so joining Intro, the width and/or height lines
        /// and the question leaves a blank line after the intro and one before the question.
        /// </summary>
        public string Step2_PaperIncompatibleTitle { get; private set; }
        public string Step2_PaperIncompatibleIntro { get; private set; }
        /// <summary>
        /// {0} takes the offending width in mm; the supported list repeats the values in
        /// Step2_WidthUnsupported and must stay in step with it.
        /// </summary>
        public string Step2_PaperWidthLineTemplate { get; private set; }   // {0}
        public string Step2_PaperHeightLineTemplate { get; private set; }  // {0}
        public string Step2_PaperContinueQuestion { get; private set; }

        // ── Passo 3: Criar Impressora BELDAFEN ──
        public string Step3_Info { get; private set; }

        // ── Passo 4: Teste de Impressão ──
        public string Step4_Info { get; private set; }
        /// <summary>
        /// Alternative wording for step 4 that, unlike Step4_Info, asks the user to pick the
        /// printer and does not name 'Beldafen Recibos'.
        /// </summary>
        public string Step4_InfoManual { get; private set; }
        public string Step4_BtnPrint { get; private set; }
        public string Step4_Skip { get; private set; }
        public string Step4_Printing { get; private set; }

        // ── Passo 5: Limpeza e Migração ──
        public string Step5_Question { get; private set; }
        /// <summary>
        /// Step5_Yes and Step5_No answer Step5_Question, and Step5_Hint describes only what the Yes
        /// answer leads to.
        /// </summary>
        public string Step5_Hint { get; private set; }
        public string Step5_Yes { get; private set; }
        public string Step5_No { get; private set; }

        // ── Passo 6: Serviços de Transportes ──
        public string Step6_Info { get; private set; }
        public string Step6_Loading { get; private set; }
        public string Step6_BtnRetry { get; private set; }
        /// <summary>
        /// {0} takes the error detail. The template contains its own line breaks, with a blank line
        /// before "Detalhe"/"Detail", so the detail appears as a separate paragraph.
        /// </summary>
        public string Step6_LoadErrorTemplate { get; private set; }  // {0}=erro
        public string Step6_CardInstall { get; private set; }
        public string Step6_CardComingSoon { get; private set; }
        public string Step6_CardUnavailable { get; private set; }

        // ── Passo 7: Resumo e Confirmação ──
        public string Step7_DescPreview { get; private set; }
        /// <summary>
        /// Step 7 has three description states (preview, executing and done), while the log title
        /// has only preview and executing variants.
        /// </summary>
        public string Step7_DescExecuting { get; private set; }
        public string Step7_DescDone { get; private set; }
        public string Step7_LogTitlePreview { get; private set; }
        public string Step7_LogTitleExecuting { get; private set; }
        public string Step7_ResumeTitle { get; private set; }
        /// <summary>
        /// Each preview line begins with a "• " bullet. Step7_PreviewServiceTemplate takes the
        /// service name in {0}.
        /// </summary>
        public string Step7_PreviewShortcuts { get; private set; }
        public string Step7_PreviewCleanup { get; private set; }
        public string Step7_PreviewServiceTemplate { get; private set; } // {0}=nome do serviço
        /// <summary>
        /// The .NET version 8.0 is fixed text in both languages.
        /// </summary>
        public string Step7_PreviewDotNet { get; private set; }
        public string Step7_PreviewDriver { get; private set; }
        /// <summary>
        /// The summary lines restate the cleanup, shortcut and driver preview operations without
        /// the bullet, worded as completed.
        /// </summary>
        public string Step7_SummaryCleanup { get; private set; }
        public string Step7_SummaryShortcuts { get; private set; }
        public string Step7_SummaryDriver { get; private set; }
        public string Step7_DoneTitle { get; private set; }
        public string Step7_DoneSubtitle { get; private set; }
        public string Step7_EmailTitle { get; private set; }
        /// <summary>
        /// A multi-paragraph body joined from literals with \n\n between paragraphs. It ends in a
        /// yes/no question, so it needs a dialog that offers both answers.
        /// </summary>
        public string Step7_EmailBody { get; private set; }

        // ── Diálogos de confirmação ──
        public string Dialog_CancelTitle { get; private set; }
        /// <summary>
        /// The cancel and exit pairs share one structure: a one-word title and a body asking to
        /// confirm while an operation is in progress.
        /// </summary>
        public string Dialog_CancelBody { get; private set; }
        public string Dialog_ExitTitle { get; private set; }
        public string Dialog_ExitBody { get; private set; }

        /// <summary>
        /// Any value other than Lang.En, including Lang.PtPt, yields Portuguese. Each call builds a
        /// new object, so two calls never return the same instance.
        /// </summary>
        public static UiStrings For(Lang lang) => lang == Lang.En ? En() : Pt();

        /// <summary>
        /// The private setters can be assigned here because the initializer runs inside UiStrings.
        /// A property omitted here stays null, and Validate reports it as "[PtPt] Name vazio/nulo".
        /// </summary>
        private static UiStrings Pt()
        {
            return new UiStrings
            {
                WindowTitle                    = "Assistente de Instalação BELDAFEN",
                BtnCancel                      = "Cancelar",
                BtnBack                        = "◀  Anterior",
                BtnNext                        = "Seguinte  ▶",
                BtnInstall                     = "Instalar  ▶",
                BtnInstalling                  = "A instalar...",
                BtnClose                       = "Fechar",
                SkipToStep4                    = "saltar criação da impressora (avançado)",
                StepNumTemplate                = "Passo {0} / 7",
                StepTitles                     = new[] { "", "Bem-vindo", "Selecionar Impressora", "Criar Impressora BELDAFEN", "Teste de Impressão",
                                                          "Limpeza e Migração", "Serviços de Transportes", "Resumo e Confirmação" },
                StepSubtitles                  = new[] { "", "Assistente de instalação para a plataforma web BELDAFEN",
                                                          "Escolha a impressora térmica de recibos",
                                                          "Configuração automática de 'Beldafen Recibos'",
                                                          "Verifique o funcionamento da impressora (opcional)",
                                                          "Remoção de artefactos legados e criação de atalhos web",
                                                          "Instalação de serviços de transportes intermodais (opcional)",
                                                          "Reveja e confirme as operações a efetuar" },

                Step1_Welcome                  = "Este assistente guia-o passo a passo na instalação da plataforma desktop BELDAFEN para a nova plataforma web. " +
                                                 "O processo configura a impressora de recibos, remove artefactos da instalação anterior (se aplicável) e cria os atalhos web necessários.",
                Step1_SysCheckTitle            = "Verificação do Sistema",
                Step1_OsOkTemplate             = "Sistema Operativo — Windows {0} (build {1}) ✓",
                Step1_OsOldTemplate            = "Sistema Operativo — build {0} (recomendado Windows 10 build 1809+)",
                Step1_NetOk                    = "Ligação à Internet — disponível ✓",
                Step1_NetMissing               = "Ligação à Internet — não detectada (necessária para aceder à plataforma web)",
                Step1_BrowserOkTemplate        = "Browser predefinido — {0}",
                Step1_BrowserMissing           = "Browser predefinido — não detectado (os atalhos abrem no browser do sistema)",
                Step1_BrowserUnsupportedTemplate = "⚠  {0} não é compatível com a plataforma BELDAFEN. Instale um browser suportado:",
                Step1_DownloadEdge             = "↓  Transferir Microsoft Edge",
                Step1_DownloadChrome           = "↓  Transferir Google Chrome",
                Step1_DownloadFirefox          = "↓  Transferir Mozilla Firefox",
                Step1_Info                     = "Antes de continuar, certifique-se de que a impressora térmica está ligada e instalada no Windows. " +
                                                 "Clique em  Seguinte  para iniciar.",

                Step2_Intro                    = "Escolha a impressora térmica e o formato de papel. Com estas definições será criada a impressora virtual 'Beldafen Recibos', " +
                                                 "usada para imprimir os recibos com o tamanho de papel correto.",
                Step2_PrinterTitle             = "1.  Impressora instalada no Windows:",
                Step2_BtnRefresh               = "↺  Atualizar",
                Step2_PaperTitle               = "2.  Formato de papel da impressora:",
                Step2_SelectPrinterFirst       = "Selecione primeiro uma impressora.",
                Step2_Hint                     = "Se a impressora não aparecer na lista, certifique-se de que está instalada no Windows e clique em ↺ Atualizar.",
                Step2_DimensionsTemplate       = "Dimensões: {0} mm × {1} mm",
                Step2_WidthUnsupported         = "  ⚠  Largura fora dos valores suportados (57/58/72/76/80 mm)",
                Step2_LengthIdeal              = "  ✓  Comprimento ideal (recomendado: 210 mm)",
                Step2_LengthDiscouraged        = "  ⚠  Comprimento aceite mas não recomendado (ideal: 210 mm)",
                Step2_LengthUnsupported        = "  ⚠  Comprimento fora do intervalo suportado (100–500 mm)",
                Step2_PaperIncompatibleTitle   = "Formato de Papel Incompatível",
                Step2_PaperIncompatibleIntro   = "O formato de papel selecionado tem dimensões não suportadas:\n\n",
                Step2_PaperWidthLineTemplate   = "  • Largura: {0} mm   (suportado: 57, 58, 72, 76 ou 80 mm)",
                Step2_PaperHeightLineTemplate  = "  • Comprimento: {0} mm   (suportado: 100–500 mm)",
                Step2_PaperContinueQuestion    = "\nDeseja continuar mesmo assim?",

                Step3_Info                     = "A criar a impressora virtual 'Beldafen Recibos' a partir da selecionada...",

                Step4_Info                     = "Este passo é facultativo. Pode imprimir um talão de teste para confirmar que a impressora 'Beldafen Recibos' está a funcionar " +
                                                 "corretamente antes de continuar.",
                Step4_InfoManual               = "Selecione a impressora e imprima um talão de teste para confirmar que funciona antes de continuar. " +
                                                 "Poderá ser necessário ajustar o papel posteriormente nas definições da impressora.",
                Step4_BtnPrint                 = "🖨  Imprimir Talão de Teste",
                Step4_Skip                     = "Pode saltar este passo clicando em  Seguinte  sem imprimir.",
                Step4_Printing                 = "A imprimir...",

                Step5_Question                 = "Existiu no passado alguma instalação BELDAFEN neste computador?",
                Step5_Hint                     = "Se sim, serão removidos atalhos e pastas da versão anterior e criados os novos atalhos web.",
                Step5_Yes                      = "Sim — havia uma instalação BELDAFEN anterior",
                Step5_No                       = "Não — este é um computador novo / sem instalação anterior",

                Step6_Info                     = "Selecione os serviços de transportes a instalar. Este passo é opcional — clique em  Seguinte  para avançar sem instalar.",
                Step6_Loading                  = "A obter a lista de serviços de transportes disponíveis...",
                Step6_BtnRetry                 = "↺  Tentar novamente",
                Step6_LoadErrorTemplate        = "Não foi possível obter a lista de serviços de transportes.\nVerifique a ligação à internet e tente novamente. " +
                                                 "Pode também avançar com  Seguinte  sem instalar serviços.\n\nDetalhe: {0}",
                Step6_CardInstall              = "Instalar",
                Step6_CardComingSoon           = "Em breve",
                Step6_CardUnavailable          = "Indisponível",

                Step7_DescPreview              = "Reveja as operações que serão efetuadas e clique em  Confirmar e Instalar  para continuar.",
                Step7_DescExecuting            = "A executar instalação...",
                Step7_DescDone                 = "Instalação concluída.",
                Step7_LogTitlePreview          = "Operações a efetuar:",
                Step7_LogTitleExecuting        = "Registo de operações:",
                Step7_ResumeTitle              = "Resumo da instalação:",
                Step7_PreviewShortcuts         = "• Criar atalhos web no Ambiente de Trabalho e Menu Iniciar",
                Step7_PreviewCleanup           = "• Remover artefactos BELDAFEN legados (atalhos e pastas da versão anterior)",
                Step7_PreviewServiceTemplate   = "• Instalar serviço {0}",
                Step7_PreviewDotNet            = "• Verificar / instalar .NET 8.0 (dependência dos serviços de transportes)",
                Step7_PreviewDriver            = "• Instalar driver Leitor de Passes",
                Step7_SummaryCleanup           = "Artefactos BELDAFEN legados removidos",
                Step7_SummaryShortcuts         = "Atalhos web criados no Ambiente de Trabalho e Menu Iniciar",
                Step7_SummaryDriver            = "Driver Leitor de Passes instalado",
                Step7_DoneTitle                = "Instalação Concluída",
                Step7_DoneSubtitle             = "O computador está pronto para usar a plataforma web BELDAFEN",
                Step7_EmailTitle               = "Acesso ao Email Registado BELDAFEN",
                Step7_EmailBody                = "Antes de prosseguir com a instalação:\n\n" +
                                                 "Só deve continuar se tiver acesso ao endereço de email registado na BELDAFEN para este agente. " +
                                                 "Esse email é indispensável para aceder à nova plataforma web.\n\n" +
                                                 "Se não tiver acesso ao email registado, NÃO prossiga — contacte a BELDAFEN para regularizar a situação.\n\n" +
                                                 "Tem acesso ao email registado e deseja continuar?",

                Dialog_CancelTitle             = "Cancelar",
                Dialog_CancelBody              = "Existe uma operação em curso. Deseja mesmo cancelar?",
                Dialog_ExitTitle               = "Sair",
                Dialog_ExitBody                = "Existe uma operação em curso. Deseja mesmo sair?",
            };
        }

        /// <summary>
        /// Mirror of Pt with English text. Each template keeps the same {n} placeholders as its
        /// Portuguese counterpart; for example, Step1_OsOkTemplate uses {0} and {1} in both.
        /// </summary>
        private static UiStrings En()
        {
            return new UiStrings
            {
                WindowTitle                    = "BELDAFEN Installation Assistant",
                BtnCancel                      = "Cancel",
                BtnBack                        = "◀  Back",
                BtnNext                        = "Next  ▶",
                BtnInstall                     = "Install  ▶",
                BtnInstalling                  = "Installing...",
                BtnClose                       = "Close",
                SkipToStep4                    = "skip printer creation (advanced)",
                StepNumTemplate                = "Step {0} / 7",
                StepTitles                     = new[] { "", "Welcome", "Select Printer", "Create BELDAFEN Printer", "Print Test",
                                                          "Cleanup and Migration", "Transport Services", "Summary and Confirmation" },
                StepSubtitles                  = new[] { "", "Installation assistant for the BELDAFEN web platform",
                                                          "Choose the thermal receipt printer",
                                                          "Automatic setup of 'Beldafen Recibos'",
                                                          "Check that the printer works (optional)",
                                                          "Removal of legacy artifacts and creation of web shortcuts",
                                                          "Installation of intermodal transport services (optional)",
                                                          "Review and confirm the operations to perform" },

                Step1_Welcome                  = "This assistant guides you step by step through migrating from the BELDAFEN desktop platform to the new web platform. " +
                                                 "The process configures the receipt printer, removes artifacts from the previous installation (if applicable) and creates the required web shortcuts.",
                Step1_SysCheckTitle            = "System Check",
                Step1_OsOkTemplate             = "Operating System — Windows {0} (build {1}) ✓",
                Step1_OsOldTemplate            = "Operating System — build {0} (Windows 10 build 1809+ recommended)",
                Step1_NetOk                    = "Internet connection — available ✓",
                Step1_NetMissing               = "Internet connection — not detected (required to access the web platform)",
                Step1_BrowserOkTemplate        = "Default browser — {0}",
                Step1_BrowserMissing           = "Default browser — not detected (shortcuts open in the system browser)",
                Step1_BrowserUnsupportedTemplate = "⚠  {0} is not compatible with the BELDAFEN platform. Install a supported browser:",
                Step1_DownloadEdge             = "↓  Download Microsoft Edge",
                Step1_DownloadChrome           = "↓  Download Google Chrome",
                Step1_DownloadFirefox          = "↓  Download Mozilla Firefox",
                Step1_Info                     = "Before continuing, make sure the thermal printer is connected and installed in Windows. " +
                                                 "Click  Next  to start.",

                Step2_Intro                    = "Choose the thermal printer and paper size. These settings are used to create the virtual 'Beldafen Recibos' printer " +
                                                 "that prints the receipts with the correct paper size.",
                Step2_PrinterTitle             = "1.  Printer installed in Windows:",
                Step2_BtnRefresh               = "↺  Refresh",
                Step2_PaperTitle               = "2.  Printer paper size:",
                Step2_SelectPrinterFirst       = "Select a printer first.",
                Step2_Hint                     = "If the printer is not listed, make sure it is installed in Windows and click ↺ Refresh.",
                Step2_DimensionsTemplate       = "Dimensions: {0} mm × {1} mm",
                Step2_WidthUnsupported         = "  ⚠  Width outside supported values (57/58/72/76/80 mm)",
                Step2_LengthIdeal              = "  ✓  Ideal length (recommended: 210 mm)",
                Step2_LengthDiscouraged        = "  ⚠  Length accepted but not recommended (ideal: 210 mm)",
                Step2_LengthUnsupported        = "  ⚠  Length outside the supported range (100–500 mm)",
                Step2_PaperIncompatibleTitle   = "Incompatible Paper Size",
                Step2_PaperIncompatibleIntro   = "The selected paper size has unsupported dimensions:\n\n",
                Step2_PaperWidthLineTemplate   = "  • Width: {0} mm   (supported: 57, 58, 72, 76 or 80 mm)",
                Step2_PaperHeightLineTemplate  = "  • Length: {0} mm   (supported: 100–500 mm)",
                Step2_PaperContinueQuestion    = "\nDo you want to continue anyway?",

                Step3_Info                     = "Creating the virtual 'Beldafen Recibos' printer from the selected one...",

                Step4_Info                     = "This step is optional. You can print a test receipt to confirm that the 'Beldafen Recibos' printer works " +
                                                 "correctly before continuing.",
                Step4_InfoManual               = "Select the printer and print a test receipt to confirm it works before continuing. " +
                                                 "It may be necessary to adjust the paper later in the printer settings.",
                Step4_BtnPrint                 = "🖨  Print Test Receipt",
                Step4_Skip                     = "You can skip this step by clicking  Next  without printing.",
                Step4_Printing                 = "Printing...",

                Step5_Question                 = "Was there any BELDAFEN installation on this computer in the past?",
                Step5_Hint                     = "If so, shortcuts and folders from the previous version will be removed and the new web shortcuts created.",
                Step5_Yes                      = "Yes — there was a previous BELDAFEN installation",
                Step5_No                       = "No — this is a new computer / no previous installation",

                Step6_Info                     = "Select the transport services to install. This step is optional — click  Next  to proceed without installing.",
                Step6_Loading                  = "Fetching the list of available transport services...",
                Step6_BtnRetry                 = "↺  Try again",
                Step6_LoadErrorTemplate        = "Could not fetch the list of transport services.\nCheck your internet connection and try again. " +
                                                 "You can also proceed with  Next  without installing services.\n\nDetail: {0}",
                Step6_CardInstall              = "Install",
                Step6_CardComingSoon           = "Coming soon",
                Step6_CardUnavailable          = "Unavailable",

                Step7_DescPreview              = "Review the operations to be performed and click  Confirm and Install  to continue.",
                Step7_DescExecuting            = "Running installation...",
                Step7_DescDone                 = "Installation complete.",
                Step7_LogTitlePreview          = "Operations to perform:",
                Step7_LogTitleExecuting        = "Operations log:",
                Step7_ResumeTitle              = "Installation summary:",
                Step7_PreviewShortcuts         = "• Create web shortcuts on the Desktop and Start Menu",
                Step7_PreviewCleanup           = "• Remove legacy BELDAFEN artifacts (shortcuts and folders from the previous version)",
                Step7_PreviewServiceTemplate   = "• Install service {0}",
                Step7_PreviewDotNet            = "• Check / install .NET 8.0 (dependency of the transport services)",
                Step7_PreviewDriver            = "• Install Card Reader driver",
                Step7_SummaryCleanup           = "Legacy BELDAFEN artifacts removed",
                Step7_SummaryShortcuts         = "Web shortcuts created on the Desktop and Start Menu",
                Step7_SummaryDriver            = "Card Reader driver installed",
                Step7_DoneTitle                = "Installation Complete",
                Step7_DoneSubtitle             = "The computer is ready to use the BELDAFEN web platform",
                Step7_EmailTitle               = "Access to Registered BELDAFEN Email",
                Step7_EmailBody                = "Before proceeding with the installation:\n\n" +
                                                 "You should only continue if you have access to the email address registered with BELDAFEN for this agent. " +
                                                 "That email is essential to access the new web platform.\n\n" +
                                                 "If you do not have access to the registered email, do NOT proceed — contact BELDAFEN to resolve the situation.\n\n" +
                                                 "Do you have access to the registered email and wish to continue?",

                Dialog_CancelTitle             = "Cancel",
                Dialog_CancelBody              = "An operation is in progress. Do you really want to cancel?",
                Dialog_ExitTitle               = "Exit",
                Dialog_ExitBody                = "An operation is in progress. Do you really want to exit?",
            };
        }

        /// <summary>
        /// Valida que todas as strings obrigatórias (não-nulas/não-vazias) estão preenchidas nos dois idiomas.
        /// Devolve a lista de violações (vazia se tudo estiver OK).
        /// </summary>
        public static List<string> Validate()
        {
            // Collects messages instead of throwing, so one call reports every problem in both
            // languages.
            var issues = new List<string>();
            // Lang.PtPt reaches the Portuguese set through the fallback branch of For, and Lang.En
            // reaches the English set.
            foreach (var lang in new[] { Lang.PtPt, Lang.En })
            {
                // A fresh instance per language, since For builds one on each call.
                var s = For(lang);
                // Reflection covers every public property, so a new string or string[] property is
                // checked without any change here.
                foreach (var prop in typeof(UiStrings).GetProperties())
                {
                    var val = prop.GetValue(s);
                    // Only properties typed exactly as string or string[] are inspected; all
                    // others are ignored.
                    if (prop.PropertyType == typeof(string))
                    {
                        // Null and empty both fail, but a string of spaces passes because
                        // IsNullOrEmpty does not trim.
                        if (string.IsNullOrEmpty((string)val))
                            issues.Add($"[{lang}] {prop.Name} vazio/nulo");
                    }
                    else if (prop.PropertyType == typeof(string[]))
                    {
                        var arr = (string[])val;
                        // Length 8 is the blank slot 0 plus seven steps. A null or wrong-length
                        // array yields one message and skips the per-slot check; for example, an
                        // En StepTitles with 7 entries reports only "[En] StepTitles deve ter 8
                        // posições".
                        if (arr == null || arr.Length != 8)
                            issues.Add($"[{lang}] {prop.Name} deve ter 8 posições");
                        else
                        {
                            // Starts at 1 because slot 0 is empty by design. For i from 1 to 7,
                            // each null or empty entry gets its own message naming the index.
                            for (int i = 1; i < 8; i++)
                                if (string.IsNullOrEmpty(arr[i]))
                                    issues.Add($"[{lang}] {prop.Name}[{i}] vazio/nulo");
                        }
                    }
                }
            }
            // An empty list means both languages passed every check.
            return issues;
        }
    }
}
