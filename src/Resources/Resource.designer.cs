[assembly: global::Android.Runtime.ResourceDesignerAttribute("CalveVia.Client.Resource", IsApplication=true)]

namespace CalveVia.Client
{
	public partial class Resource
	{
		public partial class Array
		{
			public const int languages = 0x7f020000;
			public const int translations = 0x7f020001;
		}
		public partial class Attribute
		{
			public const int tintColor = 0x7f010000;
		}
		public partial class Color
		{
			public const int theme_material_accent_800 = 0x7f030000;
			public const int theme_material_primary = 0x7f030001;
			public const int theme_material_red_A700 = 0x7f030002;
		}
		public partial class Dimension
		{
			public const int markerSize = 0x7f040000;
			public const int markerSizeSimple = 0x7f040001;
		}
		public partial class Drawable
		{
			public const int Icon_pencil_icon = 0x7f080000;
			public const int abc_ic_ab_back_material = 0x7f08001c;
			public const int action_check_icon = 0x7f080001;
			public const int air_conditioner_icon = 0x7f080002;
			public const int baseline_list_24pt = 0x7f080003;
			public const int credit_card_icon = 0x7f080004;
			public const int delete_24dp = 0x7f080005;
			public const int ic_arrow_right_white_36dp = 0x7f080006;
			public const int ic_card_amex = 0x7f080007;
			public const int ic_card_bill = 0x7f080008;
			public const int ic_card_bonuses = 0x7f080009;
			public const int ic_card_cash = 0x7f08000a;
			public const int ic_card_diners = 0x7f08000b;
			public const int ic_card_discover = 0x7f08000c;
			public const int ic_card_jcb = 0x7f08000d;
			public const int ic_card_maestro = 0x7f08000e;
			public const int ic_card_master = 0x7f08000f;
			public const int ic_card_nocard = 0x7f080010;
			public const int ic_card_unionpay = 0x7f080011;
			public const int ic_card_visa = 0x7f080012;
			public const int ic_card_visa_electron = 0x7f080013;
			public const int ic_cartype_bus = 0x7f08008a;
			public const int ic_cartype_cargobus = 0x7f08008b;
			public const int ic_cartype_econom = 0x7f08008c;
			public const int ic_cartype_minivan = 0x7f08008d;
			public const int ic_cartype_pickup = 0x7f08008e;
			public const int ic_cartype_premium = 0x7f08008f;
			public const int ic_cartype_standard = 0x7f080090;
			public const int ic_cartype_universal = 0x7f080091;
			public const int ic_contact_phone = 0x7f0800c8;
			public const int ic_datetime = 0x7f080084;
			public const int ic_delete = 0x7f080014;
			public const int ic_history = 0x7f0800a7;
			public const int ic_language = 0x7f0800aa;
			public const int ic_local_taxi = 0x7f0800ac;
			public const int ic_magnify_white_36dp = 0x7f080015;
			public const int ic_map_marker_sello_black_24dp = 0x7f080016;
			public const int ic_phone_black_24dp = 0x7f080017;
			public const int ic_timelapse = 0x7f0800e0;
			public const int icon_24dp_circle_center = 0x7f080018;
			public const int icon_32dp_melleno = 0x7f080019;
			public const int icon_edit_white = 0x7f08001a;
			public const int icon_payment_add = 0x7f08001b;
			public const int icon_triptype = 0x7f08001d;
			public const int icons8_repeat_96 = 0x7f08001e;
			public const int inventory_icon = 0x7f08001f;
			public const int mail_icon = 0x7f080020;
			public const int mobile_auto_selected = 0x7f080021;
			public const int mobile_auto_toolbar_payment_icon = 0x7f080022;
			public const int mobile_auto_unselected = 0x7f080023;
			public const int paw_icon = 0x7f080024;
		}
		public partial class Id
		{
			public const int ImageViewMarker = 0x7f090000;
			public const int action_clear = 0x7f090001;
			public const int action_confirm = 0x7f090002;
			public const int action_map = 0x7f090003;
			public const int action_ok = 0x7f090004;
			public const int amPmLayout = 0x7f090005;
			public const int amTextView = 0x7f090006;
			public const int base_modal_layout_modal = 0x7f090007;
			public const int buttonAddCard = 0x7f090008;
			public const int buttonAddPoint = 0x7f090009;
			public const int buttonCallDriver = 0x7f09000a;
			public const int buttonCancel = 0x7f09000b;
			public const int buttonChangeAccount = 0x7f09000c;
			public const int buttonContacts = 0x7f09000d;
			public const int buttonCreate = 0x7f09000e;
			public const int buttonCurrent = 0x7f09000f;
			public const int buttonCurrentOrders = 0x7f090010;
			public const int buttonDropDown = 0x7f090011;
			public const int buttonDropUp = 0x7f090012;
			public const int buttonExit = 0x7f090013;
			public const int buttonFinish = 0x7f090014;
			public const int buttonForgotPassword = 0x7f090015;
			public const int buttonLanguage = 0x7f090016;
			public const int buttonLogin = 0x7f090017;
			public const int buttonMap = 0x7f090018;
			public const int buttonNewOrder = 0x7f090019;
			public const int buttonOk = 0x7f09001a;
			public const int buttonOptions = 0x7f09001b;
			public const int buttonOrderHistory = 0x7f09001c;
			public const int buttonPaymentMethod = 0x7f09001d;
			public const int buttonRegister = 0x7f09001e;
			public const int buttonRepeatOrder = 0x7f09001f;
			public const int buttonResend = 0x7f090020;
			public const int buttonSend = 0x7f090021;
			public const int buttonViaCity = 0x7f090022;
			public const int button_cancel = 0x7f090023;
			public const int button_car_type = 0x7f090024;
			public const int button_datetime = 0x7f090025;
			public const int button_idle_time_down = 0x7f090026;
			public const int button_idle_time_up = 0x7f090027;
			public const int button_login = 0x7f090028;
			public const int button_parameters = 0x7f090029;
			public const int button_resend = 0x7f09002a;
			public const int button_send = 0x7f09002b;
			public const int confirm = 0x7f09002c;
			public const int createdByMethodViewModel = 0x7f09002d;
			public const int datePickerLayout = 0x7f09002e;
			public const int datePickerMonthView = 0x7f09002f;
			public const int dateTabHeaderDelimiter = 0x7f090030;
			public const int dateTabHeaderTextView = 0x7f090031;
			public const int drawer_view_content = 0x7f090032;
			public const int drawer_view_drawer = 0x7f090033;
			public const int editText = 0x7f090034;
			public const int editTextSearch = 0x7f090035;
			public const int edit_notes = 0x7f090036;
			public const int edit_number = 0x7f090037;
			public const int fragment = 0x7f090087;
			public const int gridLogin = 0x7f090038;
			public const int layoutAddress = 0x7f090039;
			public const int layoutBottom = 0x7f09003a;
			public const int layoutBuilding = 0x7f09003b;
			public const int layoutCarData = 0x7f09003c;
			public const int layoutCarType = 0x7f09003d;
			public const int layoutCenterView = 0x7f09003e;
			public const int layoutChild = 0x7f09003f;
			public const int layoutCompany = 0x7f090040;
			public const int layoutConfirmationCode = 0x7f090041;
			public const int layoutCost = 0x7f090042;
			public const int layoutCostPaymentMethod = 0x7f090043;
			public const int layoutCostProgressBar = 0x7f090044;
			public const int layoutDatetime = 0x7f090045;
			public const int layoutFavourite = 0x7f090046;
			public const int layoutFirstName = 0x7f090047;
			public const int layoutIdleTime = 0x7f090048;
			public const int layoutLastName = 0x7f090049;
			public const int layoutListView = 0x7f09004a;
			public const int layoutMain = 0x7f09004b;
			public const int layoutMiddleName = 0x7f09004c;
			public const int layoutModal = 0x7f09004d;
			public const int layoutName = 0x7f09004e;
			public const int layoutNotes = 0x7f09004f;
			public const int layoutOTP = 0x7f090050;
			public const int layoutOrderDataCarType = 0x7f090051;
			public const int layoutOrderDataParameters = 0x7f090052;
			public const int layoutOrderDataRoute = 0x7f090053;
			public const int layoutOrderParameters = 0x7f090054;
			public const int layoutParameters = 0x7f090055;
			public const int layoutParent = 0x7f090056;
			public const int layoutPassword = 0x7f090057;
			public const int layoutPhoneNumber = 0x7f090058;
			public const int layoutPoints = 0x7f090059;
			public const int layoutPopularAddress = 0x7f09005a;
			public const int layoutProgressBar = 0x7f09005b;
			public const int layoutProgressCarSearch = 0x7f09005c;
			public const int layoutRepeatPassword = 0x7f09005d;
			public const int layoutRoute = 0x7f09005e;
			public const int layoutSection = 0x7f09005f;
			public const int layoutServe = 0x7f090060;
			public const int layoutStatus = 0x7f090061;
			public const int layoutTop = 0x7f090062;
			public const int layout_bottom = 0x7f090063;
			public const int layout_car = 0x7f090064;
			public const int layout_company = 0x7f090065;
			public const int layout_cost_payment_method = 0x7f090066;
			public const int layout_cost_payment_method_body = 0x7f090067;
			public const int layout_cost_value = 0x7f090068;
			public const int layout_datetime = 0x7f090069;
			public const int layout_idle_time = 0x7f09006a;
			public const int layout_modal = 0x7f09006b;
			public const int layout_modal_button_cancel = 0x7f09006c;
			public const int layout_number = 0x7f09006d;
			public const int layout_order_status_body = 0x7f09006e;
			public const int layout_points = 0x7f09006f;
			public const int layout_top = 0x7f090070;
			public const int listPopularAddress = 0x7f090071;
			public const int list_layout = 0x7f090072;
			public const int map = 0x7f090073;
			public const int mapFragment = 0x7f090074;
			public const int order_repeat_action_repeat = 0x7f090075;
			public const int order_repeat_cancel = 0x7f090076;
			public const int order_repeat_et_price = 0x7f090077;
			public const int order_repeat_layout_cost = 0x7f090078;
			public const int order_repeat_layout_cost_arrow_down = 0x7f090079;
			public const int order_repeat_layout_cost_arrow_up = 0x7f09007a;
			public const int order_repeat_layout_cost_arrows = 0x7f09007b;
			public const int pmTextView = 0x7f09007c;
			public const int ratingBar = 0x7f09007d;
			public const int root_view = 0x7f09007e;
			public const int scrollView = 0x7f09007f;
			public const int separatorView1 = 0x7f090080;
			public const int separatorView2 = 0x7f090081;
			public const int tabDateLayout = 0x7f090082;
			public const int tag_textview_autosize_textsize = 0x7f07007e;
			public const int tag_textview_autosize_width = 0x7f0700ae;
			public const int textViewCostPaymentMethodCaption = 0x7f090083;
			public const int text_view_no_data = 0x7f090084;
			public const int timeHeaderHour = 0x7f090085;
			public const int timeHeaderMinute = 0x7f090086;
			public const int timePickerLayout = 0x7f090088;
			public const int timePickerLayoutHolder = 0x7f090089;
			public const int timeTabLayout = 0x7f09008a;
			public const int toolbar = 0x7f09008b;
			public const int toolbarActionOk = 0x7f09008c;
			public const int web_view_add_card = 0x7f09008d;
		}
		public partial class Integer
		{
			public const int calveviaServiceId = 0x7f0a0000;
			public const int costDecimalPlaces = 0x7f0a0001;
		}
		public partial class Layout
		{
			public const int Dialog = 0x7f0c0000;
			public const int DialogListItem = 0x7f0c0001;
			public const int DialogOrderRepeat = 0x7f0c0002;
			public const int LoginView = 0x7f0c0003;
			public const int OrderOptionsView = 0x7f0c0004;
			public const int OrderPointItemDetailView = 0x7f0c0005;
			public const int OrderPointItemListView = 0x7f0c0006;
			public const int OrderPointItemView = 0x7f0c0007;
			public const int View_Geo_Map = 0x7f0c0008;
			public const int View_Geo_Search = 0x7f0c0009;
			public const int View_Order_Point = 0x7f0c000a;
			public const int activity_register_otp = 0x7f0c000b;
			public const int activity_register_view = 0x7f0c000c;
			public const int add_card_view = 0x7f0c000d;
			public const int cartype_dialog = 0x7f0c000e;
			public const int cartype_list_item = 0x7f0c000f;
			public const int datetime_dialog = 0x7f0c0010;
			public const int datetime_dialog_tabs = 0x7f0c0011;
			public const int datetime_dialog_tabs_time = 0x7f0c0012;
			public const int dialog_list = 0x7f0c001c;
			public const int drawer_view = 0x7f0c0013;
			public const int list_item_language = 0x7f0c002f;
			public const int main = 0x7f0c0014;
			public const int order_list_horizontal_progress = 0x7f0c0015;
			public const int order_list_item = 0x7f0c0016;
			public const int order_list_view = 0x7f0c0017;
			public const int order_status = 0x7f0c0018;
			public const int payment_method_dialog = 0x7f0c005a;
			public const int payment_method_view = 0x7f0c005b;
			public const int recycler_view_item_contact = 0x7f0c0060;
			public const int recycler_view_item_payment_method = 0x7f0c0019;
			public const int recycler_view_payment_methods = 0x7f0c001a;
		}
		public partial class Menu
		{
			public const int Confirm = 0x7f0d0000;
			public const int Menu_Default = 0x7f0d0001;
			public const int confirm_cancel = 0x7f0d0002;
			public const int main = 0x7f0d0003;
			public const int order_status = 0x7f0d0004;
			public const int search = 0x7f0d0005;
		}
		public partial class Raw
		{
			public const int MapStyle = 0x7f0e0000;
		}
		public partial class String
		{
			public const int OrderPaymentMethod_Bonus = 0x7f0f0000;
			public const int OrderPaymentMethod_Card = 0x7f0f0001;
			public const int OrderPaymentMethod_Cash = 0x7f0f0002;
			public const int add_point = 0x7f0f0003;
			public const int address = 0x7f0f0004;
			public const int am = 0x7f0f0005;
			public const int app_name = 0x7f0f0006;
			public const int arrival = 0x7f0f0007;
			public const int assetPaymentsUrl = 0x7f0f0008;
			public const int building = 0x7f0f0009;
			public const int call_driver = 0x7f0f000a;
			public const int calvevia_additional_services = 0x7f0f000b;
			public const int calvevia_login = 0x7f0f000c;
			public const int calvevia_map = 0x7f0f000d;
			public const int calvevia_order_history = 0x7f0f000e;
			public const int calvevia_payment_method = 0x7f0f000f;
			public const int calvevia_payment_method_card_add_card = 0x7f0f0010;
			public const int calvevia_point = 0x7f0f0011;
			public const int calvevia_register = 0x7f0f0012;
			public const int calvevia_register_confirmation_code = 0x7f0f0013;
			public const int calvevia_search = 0x7f0f0014;
			public const int calvevia_status_status = 0x7f0f0015;
			public const int calvevia_string_open = 0x7f0f0016;
			public const int cancel = 0x7f0f0017;
			public const int cancel_order = 0x7f0f0018;
			public const int car = 0x7f0f0019;
			public const int caroption_cargobus = 0x7f0f001a;
			public const int caroption_econom = 0x7f0f001b;
			public const int caroption_minibus = 0x7f0f001c;
			public const int caroption_minivan = 0x7f0f001d;
			public const int caroption_passengerbus = 0x7f0f001e;
			public const int caroption_pickup = 0x7f0f001f;
			public const int caroption_premium = 0x7f0f0020;
			public const int caroption_standard = 0x7f0f0021;
			public const int caroption_universal = 0x7f0f0022;
			public const int change_account = 0x7f0f0023;
			public const int clear = 0x7f0f0024;
			public const int comment = 0x7f0f0025;
			public const int company = 0x7f0f0026;
			public const int contacts = 0x7f0f0027;
			public const int create_order = 0x7f0f0028;
			public const int current_orders = 0x7f0f0029;
			public const int details = 0x7f0f002a;
			public const int entrance = 0x7f0f002b;
			public const int exit = 0x7f0f002c;
			public const int finish = 0x7f0f002d;
			public const int first_name = 0x7f0f002e;
			public const int forgot_password = 0x7f0f002f;
			public const int hide = 0x7f0f0030;
			public const int idle_time = 0x7f0f0031;
			public const int language = 0x7f0f0032;
			public const int language_default = 0x7f0f0033;
			public const int last_name = 0x7f0f0034;
			public const int map = 0x7f0f0035;
			public const int mapGpKey = 0x7f0f0036;
			public const int mapGpWebKey = 0x7f0f0037;
			public const int middle_name = 0x7f0f0038;
			public const int name = 0x7f0f0039;
			public const int new_order = 0x7f0f003a;
			public const int no_orders = 0x7f0f003b;
			public const int notes = 0x7f0f003c;
			public const int now = 0x7f0f003d;
			public const int ok = 0x7f0f009f;
			public const int options = 0x7f0f003e;
			public const int order_history = 0x7f0f003f;
			public const int order_parameter_none = 0x7f0f0040;
			public const int payment_method = 0x7f0f0041;
			public const int phone_number = 0x7f0f0042;
			public const int pm = 0x7f0f0043;
			public const int popular_places = 0x7f0f0044;
			public const int register = 0x7f0f0045;
			public const int repeat_order = 0x7f0f0046;
			public const int resend = 0x7f0f0047;
			public const int route = 0x7f0f0048;
			public const int route_empty = 0x7f0f0049;
			public const int send = 0x7f0f004a;
			public const int settingsUrl = 0x7f0f004b;
			public const int status = 0x7f0f004c;
			public const int taxiCountryCode = 0x7f0f004d;
			public const int taxiCurrency = 0x7f0f004e;
			public const int taxiDefaultLat = 0x7f0f004f;
			public const int taxiDefaultLng = 0x7f0f0050;
			public const int taxiIncrement = 0x7f0f0051;
			public const int toast_back_button_pressed = 0x7f0f00e2;
			public const int via_city = 0x7f0f0052;
		}
		public partial class Style
		{
			public const int CalveViaTheme = 0x7f100000;
			public const int CalveViaTheme_Default = 0x7f100001;
			public const int CalveViaTheme_Map = 0x7f100002;
			public const int CalveViaTheme_Splash = 0x7f100003;
		}
		public partial class Styleable
		{
			public static int[] OrderParameterLayout = new int[] { 0x7f010000 };
			public const int OrderParameterLayout_tintColor = 0;
		}
	}
}

namespace CalveVia.Client.Views.Order
{
	public partial class Resource : global::CalveVia.Client.Resource
	{
	}
}

namespace ua.com.calvevia.client
{
	public partial class Resource : global::CalveVia.Client.Resource
	{
	}
}

namespace ua.com.calvevia.online
{
	public partial class Resource : global::CalveVia.Client.Resource
	{
	}
}
