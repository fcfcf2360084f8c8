namespace S3BucketClient.Modules.Licensing.Resources;



/// <summary>
///   Eine stark typisierte Ressourcenklasse zum Suchen von lokalisierten Zeichenfolgen usw.
/// </summary>
// Diese Klasse wurde von der StronglyTypedResourceBuilder automatisch generiert
// -Klasse über ein Tool wie ResGen oder Visual Studio automatisch generiert.
// Um einen Member hinzuzufügen oder zu entfernen, bearbeiten Sie die .ResX-Datei und führen Sie dann ResGen
// mit der /str-Option erneut aus, oder Sie erstellen Ihr VS-Projekt neu.
[global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Build.Tasks.StronglyTypedResourceBuilder", "15.1.0.0")]
[global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
public class Strings {

	private static global::System.Resources.ResourceManager resourceMan;

	private static global::System.Globalization.CultureInfo resourceCulture;

	[global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
	internal Strings() {
	}

	/// <summary>
	///   Gibt die zwischengespeicherte ResourceManager-Instanz zurück, die von dieser Klasse verwendet wird.
	/// </summary>
	[global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
	public static global::System.Resources.ResourceManager ResourceManager {
		get {
			if (object.ReferenceEquals(resourceMan, null)) {
				global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("S3BucketClient.Modules.Licensing.Resources.Strings", typeof(Strings).Assembly);
				resourceMan = temp;
			}
			return resourceMan;
		}
	}

	/// <summary>
	///   Überschreibt die CurrentUICulture-Eigenschaft des aktuellen Threads für alle
	///   Ressourcenzuordnungen, die diese stark typisierte Ressourcenklasse verwenden.
	/// </summary>
	[global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
	public static global::System.Globalization.CultureInfo Culture {
		get {
			return resourceCulture;
		}
		set {
			resourceCulture = value;
		}
	}
	/// <summary>
	///   Sucht eine lokalisierte Zeichenfolge, die Activate ähnelt.
	/// </summary>
	public static string Activate {
		get {
			return ResourceManager.GetString("Activate", resourceCulture);
		}
	}
	/// <summary>
	///   Sucht eine lokalisierte Zeichenfolge, die Activating… ähnelt.
	/// </summary>
	public static string Activating {
		get {
			return ResourceManager.GetString("Activating", resourceCulture);
		}
	}
	/// <summary>
	///   Sucht eine lokalisierte Zeichenfolge, die Buy licence… ähnelt.
	/// </summary>
	public static string Buy {
		get {
			return ResourceManager.GetString("Buy", resourceCulture);
		}
	}
	/// <summary>
	///   Sucht eine lokalisierte Zeichenfolge, die Checking… ähnelt.
	/// </summary>
	public static string Checking {
		get {
			return ResourceManager.GetString("Checking", resourceCulture);
		}
	}
	/// <summary>
	///   Sucht eine lokalisierte Zeichenfolge, die Deactivate ähnelt.
	/// </summary>
	public static string Deactivate {
		get {
			return ResourceManager.GetString("Deactivate", resourceCulture);
		}
	}
	/// <summary>
	///   Sucht eine lokalisierte Zeichenfolge, die Deactivate the licence on this computer? This frees a seat for another machine. ähnelt.
	/// </summary>
	public static string DeactivateMessage {
		get {
			return ResourceManager.GetString("DeactivateMessage", resourceCulture);
		}
	}
	/// <summary>
	///   Sucht eine lokalisierte Zeichenfolge, die Deactivate licence ähnelt.
	/// </summary>
	public static string DeactivateTitle {
		get {
			return ResourceManager.GetString("DeactivateTitle", resourceCulture);
		}
	}
	/// <summary>
	///   Sucht eine lokalisierte Zeichenfolge, die Deactivating… ähnelt.
	/// </summary>
	public static string Deactivating {
		get {
			return ResourceManager.GetString("Deactivating", resourceCulture);
		}
	}
	/// <summary>
	///   Sucht eine lokalisierte Zeichenfolge, die Enter licence key: ähnelt.
	/// </summary>
	public static string EnterKey {
		get {
			return ResourceManager.GetString("EnterKey", resourceCulture);
		}
	}
	/// <summary>
	///   Sucht eine lokalisierte Zeichenfolge, die Paste the key from your purchase email. The client verifies the offline signature locally. ähnelt.
	/// </summary>
	public static string EnterKeyHelp {
		get {
			return ResourceManager.GetString("EnterKeyHelp", resourceCulture);
		}
	}
	/// <summary>
	///   Sucht eine lokalisierte Zeichenfolge, die License ähnelt.
	/// </summary>
	public static string Header {
		get {
			return ResourceManager.GetString("Header", resourceCulture);
		}
	}
	/// <summary>
	///   Sucht eine lokalisierte Zeichenfolge, die Key: ähnelt.
	/// </summary>
	public static string KeyLabel {
		get {
			return ResourceManager.GetString("KeyLabel", resourceCulture);
		}
	}
	/// <summary>
	///   Sucht eine lokalisierte Zeichenfolge, die XXXX-XXXX-XXXX-XXXX ähnelt.
	/// </summary>
	public static string KeyPlaceholder {
		get {
			return ResourceManager.GetString("KeyPlaceholder", resourceCulture);
		}
	}
	/// <summary>
	///   Sucht eine lokalisierte Zeichenfolge, die Last checked: ähnelt.
	/// </summary>
	public static string LastCheckedLabel {
		get {
			return ResourceManager.GetString("LastCheckedLabel", resourceCulture);
		}
	}
	/// <summary>
	///   Sucht eine lokalisierte Zeichenfolge, die Licensed to: ähnelt.
	/// </summary>
	public static string LicensedToLabel {
		get {
			return ResourceManager.GetString("LicensedToLabel", resourceCulture);
		}
	}
	/// <summary>
	///   Sucht eine lokalisierte Zeichenfolge, die No licence key entered yet. ähnelt.
	/// </summary>
	public static string NoLicenseYet {
		get {
			return ResourceManager.GetString("NoLicenseYet", resourceCulture);
		}
	}
	/// <summary>
	///   Sucht eine lokalisierte Zeichenfolge, die Plan: ähnelt.
	/// </summary>
	public static string PlanLabel {
		get {
			return ResourceManager.GetString("PlanLabel", resourceCulture);
		}
	}
	/// <summary>
	///   Sucht eine lokalisierte Zeichenfolge, die Refresh ähnelt.
	/// </summary>
	public static string Refresh {
		get {
			return ResourceManager.GetString("Refresh", resourceCulture);
		}
	}
	/// <summary>
	///   Sucht eine lokalisierte Zeichenfolge, die Active ähnelt.
	/// </summary>
	public static string StateActive {
		get {
			return ResourceManager.GetString("StateActive", resourceCulture);
		}
	}
	/// <summary>
	///   Sucht eine lokalisierte Zeichenfolge, die Expired ähnelt.
	/// </summary>
	public static string StateExpired {
		get {
			return ResourceManager.GetString("StateExpired", resourceCulture);
		}
	}
	/// <summary>
	///   Sucht eine lokalisierte Zeichenfolge, die Free ähnelt.
	/// </summary>
	public static string StateFree {
		get {
			return ResourceManager.GetString("StateFree", resourceCulture);
		}
	}
	/// <summary>
	///   Sucht eine lokalisierte Zeichenfolge, die Inactive ähnelt.
	/// </summary>
	public static string StateInactive {
		get {
			return ResourceManager.GetString("StateInactive", resourceCulture);
		}
	}
	/// <summary>
	///   Sucht eine lokalisierte Zeichenfolge, die Needs check ähnelt.
	/// </summary>
	public static string StateNeedsCheck {
		get {
			return ResourceManager.GetString("StateNeedsCheck", resourceCulture);
		}
	}
	/// <summary>
	///   Sucht eine lokalisierte Zeichenfolge, die Status: ähnelt.
	/// </summary>
	public static string Status {
		get {
			return ResourceManager.GetString("Status", resourceCulture);
		}
	}
	/// <summary>
	///   Sucht eine lokalisierte Zeichenfolge, die Subscription until: ähnelt.
	/// </summary>
	public static string SubscriptionUntilLabel {
		get {
			return ResourceManager.GetString("SubscriptionUntilLabel", resourceCulture);
		}
	}
}
