/*
 * This window shows clients, orders, sales, collections and their notifications, and draws markers
 * for them on a WPF Maps control. It reads its connection string from Total.xml in the application
 * folder. A 10-second dispatcher timer calls the refresh handler whenever the automatic checkbox
 * is ticked. The position-adjust mode is entered from the client grid's context menu (_AjustarDGV)
 * or from _Ajustar. It pauses auto-refresh, remembering the state in sw_chk_auto_izq/der, clears
 * the map except for the chosen client's original pin, and gives the map a context menu that calls
 * _AjustarFIN.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Xml;
using Microsoft.Maps.MapControl.WPF;

namespace MapView___MeldaZa {
    public partial class frmMap : Window {
        private string _buscar_filtro = "";
        /// <summary>
        /// Client number of the row to adjust, compared with the trimmed column 1 of each client
        /// row. If it matches no row, the adjust handlers leave the map empty.
        /// </summary>
        private string str_seleccionado = "";


        private bool _sw_ocultar_recorrido_pedido;
        private bool _sw_ocultar_recorrido_venta;
        /// <summary>
        /// Auto-refresh timer, created and started once by ActivarTimer from the constructor.
        /// </summary>
        DispatcherTimer _timerAUTO;

        private bool _sw_filtro_vendedor_pedido;
        private bool _sw_filtro_vendedor_notificacion_pedido;
        private bool _sw_filtro_vendedor_venta;
        private bool _sw_filtro_vendedor_notificacion_venta;
        private bool _sw_filtro_cobrador_cobro;
        private bool _sw_filtro_cobrador_notificacion_cobro;

        /// <summary>
        /// Set to true only when the adjust handlers untick the left or right auto checkbox, so the
        /// code can tell which ones were turned off by the adjust mode rather than by the user.
        /// </summary>
        private bool sw_chk_auto_izq, sw_chk_auto_der;

        /// <summary>
        /// The connection string is read before any Cargar call, so con and
        /// MisFunciones.CadenaConexion are set by the time the loaders run. The timer starts before
        /// the loads, but its first tick comes ten seconds later on this same dispatcher thread, so
        /// it cannot interrupt the constructor.
        /// </summary>
        public frmMap() {
            InitializeComponent();
            BuscamoslaCadenadeConexion();
            ActivarTimer();
            CargarClientes();
            PreparacionesPedidos();
            CargarPedidos2();
            PreparacionesNotificacionesPedidos();
            CargarNotificacionesPedidos();
            PreparacionesVentas();
            CargarVentas();
            PreparacionesNotificacionesVentas();
            CargarNotificacionesVentas();
            PreparacionesCobros();
            CargarCobros();
            PreparacionesNotificacionesCobros();
            CargarNotificacionesCobros();
            DibujarMarcasEnElMapa();


            // Gives the client grid a one-item menu whose click enters adjust mode through
            // _AjustarDGV.
            ContextMenu cc = new ContextMenu();
            dgv_clientes.ContextMenu = cc;
            MenuItem mi = new MenuItem();
            mi.Header = "Asignar posicion GPS";
            mi.Click += new RoutedEventHandler(_AjustarDGV);
            cc.Items.Add(mi);

            // The Busca handlers are called directly with null sender and args to apply their
            // initial state, so they must not depend on either argument.
            BuscaCobrador_Cobro(null, null);
            BuscaCobrador_NotificacionCobro(null, null);

            BuscaVendedor_Pedido(null, null);
            BuscaVendedor_NotificacionPedido(null, null);
            BuscaVendedor_Venta(null, null);
            BuscaVendedor_NotificacionVenta(null, null);
        }


        /// <summary>
        /// A DispatcherTimer raises Tick on the UI thread, so On_timerAUTO can touch controls
        /// without marshalling.
        /// </summary>
        private void ActivarTimer() {
            _timerAUTO = new DispatcherTimer();
            _timerAUTO.Interval = TimeSpan.FromSeconds(10);
            _timerAUTO.Tick += On_timerAUTO;
            _timerAUTO.Start();
        }

        public void On_timerAUTO(object sender, EventArgs e) {
            // IsChecked is a nullable bool, and comparing it with true treats the indeterminate
            // state the same as unchecked.
            if (chk_automaticamente.IsChecked == true) {
                // Reuses the refresh image's click handler with null arguments as the refresh
                // action.
                img_actualizar_MouseLeftButtonDown(null, null);
            }
        }


        /// <summary>
        /// Replaced by a new instance for every non-empty value read from Total.xml.
        /// </summary>
        SqlConnection con;
        private void BuscamoslaCadenadeConexion() {
            string xmlPath = AppDomain.CurrentDomain.BaseDirectory;
            xmlPath += "Total.xml";
            XmlDocument xmlDoc = new XmlDocument();
            // With a null resolver, the document does not fetch external DTDs or entities while
            // loading.
            xmlDoc.XmlResolver = null;
            // If the file is missing or malformed, the exception from Load is not caught here and
            // propagates out of the constructor.
            xmlDoc.Load(xmlPath);
            XmlNodeList temp = xmlDoc.GetElementsByTagName("configuration");
            // Only the first configuration element is searched; every add element beneath it is
            // visited in document order.
            XmlNodeList xmlNodeList = ((XmlElement)temp[0]).GetElementsByTagName("add");
            foreach (XmlElement addElement in xmlNodeList) {
                string valor = addElement.GetAttribute("value");
                // An empty value shows a message and is skipped. Each non-empty value overwrites
                // con and the shared string, so the last one wins. For example, values "A" then ""
                // leave "A" in place and show one message.
                if (valor == "") {
                    MessageBox.Show("Error en la lectura del 'Total.xml'.." + Environment.NewLine + "Póngase en contacto con la empresa.", "Ejemplo Sistemas", MessageBoxButton.OK);
                    continue;
                }
                con = new SqlConnection();
                con.ConnectionString = valor;
                MisFunciones.CadenaConexion = valor;
            }
        }




        /// <summary>
        /// Adds four translucent green block outlines, each with a zone and block tooltip. The
        /// vertices of each polygon are listed in ring order. The negative latitudes and longitudes
        /// place them in the southern and western hemispheres.
        /// </summary>
        private void ConstruirPlano() {
            MapPolygon polygon5 = new MapPolygon() {
                Fill = new SolidColorBrush(Colors.LightGreen),
                Stroke = new SolidColorBrush(Colors.Green),
                StrokeThickness = 2,
                Opacity = 0.7,
                ToolTip = "Zona: 1, Manzana:1"
            };

            LocationCollection locations5 = new LocationCollection();
            locations5.Add(new Location(-25.3112887798042, -57.6046193930967));
            locations5.Add(new Location(-25.3117197735957, -57.6033527142586));
            locations5.Add(new Location(-25.312595698588, -57.6038247851437));
            locations5.Add(new Location(-25.3121895611438, -57.6050733589904));
            polygon5.Locations = locations5;

            myMap.Children.Add(polygon5);

            MapPolygon polygon1 = new MapPolygon() {
                Fill = new SolidColorBrush(Colors.LightGreen),
                Stroke = new SolidColorBrush(Colors.Green),
                StrokeThickness = 2,
                Opacity = 0.7,
                ToolTip = "Zona: 1, Manzana:2"
            };
            LocationCollection locations1 = new LocationCollection();
            locations1.Add(new Location(-25.3112318185352, -57.6045929558544));
            locations1.Add(new Location(-25.3116628866503, -57.6033138089707));
            locations1.Add(new Location(-25.3108050063716, -57.6028640423928));
            locations1.Add(new Location(-25.3103739352039, -57.6041603591526));
            polygon1.Locations = locations1;
            myMap.Children.Add(polygon1);


            MapPolygon polygon2 = new MapPolygon() {
                Fill = new SolidColorBrush(Colors.LightGreen),
                Stroke = new SolidColorBrush(Colors.Green),
                StrokeThickness = 2,
                Opacity = 0.7,
                ToolTip = "Zona: 1, Manzana:3"
            };
            LocationCollection locations2 = new LocationCollection();
            // This outline has five vertices, and the last two are close together.
            locations2.Add(new Location(-25.312623562399, -57.6037646739342));
            locations2.Add(new Location(-25.311736124161, -57.603280535207));
            locations2.Add(new Location(-25.3120875986445, -57.6021834808922));
            locations2.Add(new Location(-25.3129587747413, -57.6026870964625));
            locations2.Add(new Location(-25.3129515007039, -57.6027695743897));
            polygon2.Locations = locations2;
            myMap.Children.Add(polygon2);


            MapPolygon polygon3 = new MapPolygon() {
                Fill = new SolidColorBrush(Colors.LightGreen),
                Stroke = new SolidColorBrush(Colors.Green),
                StrokeThickness = 2,
                Opacity = 0.7,
                ToolTip = "Zona: 1, Manzana:4"
            };
            LocationCollection locations3 = new LocationCollection();
            locations3.Add(new Location(-25.3116850819667, -57.6032534944115));
            locations3.Add(new Location(-25.3108237103852, -57.6028031694656));
            locations3.Add(new Location(-25.311194671596, -57.6017303046524));
            locations3.Add(new Location(-25.3120348989265, -57.6021547352495));
            polygon3.Locations = locations3;
            myMap.Children.Add(polygon3);
        }




        #region AJUSTAR POSICION DE CLIENTE
        /// <summary>
        /// Enters adjust mode. Its steps match _AjustarDGV except that it does not check for an
        /// empty latitude before drawing the original pin.
        /// </summary>
        private void _Ajustar(object sender, RoutedEventArgs e) {
            this.myMap.Cursor = Cursors.Pen;
            Panel_coordenadas.Visibility = Visibility.Visible;

            // Unticking the checkbox stops timer ticks from calling the refresh handler during
            // adjustment. The flag records that the box was ticked before.
            if (chk_automaticamente.IsChecked == true) {
                chk_automaticamente.IsChecked = false;
                this.sw_chk_auto_izq = true;
            }
            if (chk_der_auto.IsChecked == true) {
                chk_der_auto.IsChecked = false;
                this.sw_chk_auto_der = true;
            }

            // The panels are hidden through their own button handlers so that any side effects of
            // those handlers also run.
            if (Panel_der.Visibility == Visibility.Visible) {
                btn_ocultar_der_Click(null, null);
            }

            if (Panel_izq.Visibility == Visibility.Visible) {
                btn_ocultar_izq_Click(null, null);
            }


            // Removes every marker and polygon, so only the original-position pin added below is
            // visible while adjusting.
            myMap.Children.Clear();

            // Each call builds a new map context menu that replaces the previous one. Its single
            // item finishes the adjustment in _AjustarFIN.
            ContextMenu cc = new ContextMenu();
            myMap.ContextMenu = cc;
            MenuItem mi = new MenuItem();
            mi.Header = "Asignar posicion AQUI";
            mi.Click += new RoutedEventHandler(_AjustarFIN);
            cc.Items.Add(mi);

            // Shows the cancel control and hides the show-panel buttons, so the side panels cannot
            // be reopened in the middle of an adjustment.
            btn_texto_cancelar.Visibility = Visibility.Visible;
            btn_mostrar_izq.Visibility = Visibility.Hidden;
            btn_mostrar_der.Visibility = Visibility.Hidden;

            //dibujo la marca donde estaba anteriormente
            try {
                // Linear scan of the grid's items. Column 1 holds the client number, and columns 6
                // and 7 hold latitude and longitude. Only the first match is drawn.
                for (int i = 0; i <= dgv_clientes.Items.Count - 1; i++) {
                    Object con_num = (dgv_clientes.Items[i] as DataRowView).Row.ItemArray[1];
                    if (con_num.ToString().Trim() == this.str_seleccionado) {
                        Object lat, lon;
                        lat = (dgv_clientes.Items[i] as DataRowView).Row.ItemArray[6];
                        lon = (dgv_clientes.Items[i] as DataRowView).Row.ItemArray[7];

                        Location location1 = new Location();
                        location1.Latitude = Convert.ToDouble(lat);
                        location1.Longitude = Convert.ToDouble(lon);

                        MapLayer myMapLayer1 = new MapLayer();

                        System.Windows.Controls.Image pinpoint1 = new System.Windows.Controls.Image();
                        // DecodePixelHeight decodes the bitmap at 25 pixels high, and Stretch.None
                        // keeps that natural size instead of scaling it to the element's height.
                        pinpoint1.Height = 150;

                        BitmapImage myBitmapImage = new BitmapImage();
                        myBitmapImage.BeginInit();
                        myBitmapImage.UriSource = new Uri("Images/marca_grande_rosa2.png", UriKind.RelativeOrAbsolute);
                        myBitmapImage.DecodePixelHeight = 25;
                        myBitmapImage.EndInit();
                        pinpoint1.Source = myBitmapImage;

                        pinpoint1.Stretch = System.Windows.Media.Stretch.None;

                        // PositionOrigin.Center places the image's centre, not its corner, on the
                        // client's coordinate.
                        myMapLayer1.AddChild(pinpoint1, location1, PositionOrigin.Center);
                        myMapLayer1.ToolTip = "Ubicacion original de: " + con_num.ToString().Trim();
                        myMap.Children.Add(myMapLayer1);
                        break;
                    }
                }
            } catch (Exception ex) {
                // Any exception during the scan or the conversion, such as a non-numeric
                // coordinate, ends the drawing and is shown with its full text.
                MessageBox.Show("Exception al depositar datos en el panel del cliente : " + ex, "Error", MessageBoxButton.OK);
            }


        }

        /// <summary>
        /// Menu handler for the client grid. It enters the same adjust mode as _Ajustar, but it
        /// draws the original pin only when the row has a latitude.
        /// </summary>
        private void _AjustarDGV(object sender, RoutedEventArgs e) {
            this.myMap.Cursor = Cursors.Pen;
            Panel_coordenadas.Visibility = Visibility.Visible;

            // Remembers which auto checkbox was ticked so it can be restored after adjustment.
            // Unticking it keeps the timer from refreshing the map.
            if (chk_automaticamente.IsChecked == true) {
                chk_automaticamente.IsChecked = false;
                this.sw_chk_auto_izq = true;
            }
            if (chk_der_auto.IsChecked == true) {
                chk_der_auto.IsChecked = false;
                this.sw_chk_auto_der = true;
            }

            if (Panel_der.Visibility == Visibility.Visible) {
                btn_ocultar_der_Click(null, null);
            }

            if (Panel_izq.Visibility == Visibility.Visible) {
                btn_ocultar_izq_Click(null, null);
            }


            // After the clear, the map holds only the pin for the client being adjusted, or
            // nothing at all if that client has no stored position.
            myMap.Children.Clear();

            ContextMenu cc = new ContextMenu();
            myMap.ContextMenu = cc;
            MenuItem mi = new MenuItem();
            mi.Header = "Asignar posicion AQUI";
            mi.Click += new RoutedEventHandler(_AjustarFIN);
            cc.Items.Add(mi);

            btn_texto_cancelar.Visibility = Visibility.Visible;
            btn_mostrar_izq.Visibility = Visibility.Hidden;
            btn_mostrar_der.Visibility = Visibility.Hidden;

            //dibujo la marca donde estaba anteriormente
            try {
                for (int i = 0; i <= dgv_clientes.Items.Count - 1; i++) {
                    Object con_num = (dgv_clientes.Items[i] as DataRowView).Row.ItemArray[1];
                    // Uses the same trimmed column 1 comparison as _Ajustar, so leading or
                    // trailing spaces in the stored number still match.
                    if (con_num.ToString().Trim() == str_seleccionado) {
                        Object lat, lon;
                        lat = (dgv_clientes.Items[i] as DataRowView).Row.ItemArray[6];
                        lon = (dgv_clientes.Items[i] as DataRowView).Row.ItemArray[7];

                        //solo si tiene latitud y longitud
                        if (lat.ToString() != "") {
                            Location location1 = new Location();
                            location1.Latitude = Convert.ToDouble(lat);
                            location1.Longitude = Convert.ToDouble(lon);

                            MapLayer myMapLayer1 = new MapLayer();

                            System.Windows.Controls.Image pinpoint1 = new System.Windows.Controls.Image();
                            pinpoint1.Height = 150;

                            BitmapImage myBitmapImage = new BitmapImage();
                            myBitmapImage.BeginInit();
                            myBitmapImage.UriSource = new Uri("Images/marca_grande_rosa2.png", UriKind.RelativeOrAbsolute);
                            myBitmapImage.DecodePixelHeight = 25;
                            myBitmapImage.EndInit();
                            pinpoint1.Source = myBitmapImage;

                            pinpoint1.Stretch = System.Windows.Media.Stretch.None;

                            myMapLayer1.AddChild(pinpoint1, location1, PositionOrigin.Center);
                            myMapLayer1.ToolTip = "Ubicacion original de: " + con_num.ToString().Trim();
                            myMap.Children.Add(myMapLayer1);
                        }
                        // The break is outside the latitude check, so the scan stops at the
                        // matching client whether or not a pin was drawn.
                        break;
                    }
                }
            } catch (Exception ex) {
                // Shows the full exception text, including the stack trace, in a message box, and
                // leaves the map with whatever was added before the failure.
                MessageBox.Show("Exception al depositar datos en el panel del cliente : " + ex, "Error", MessageBoxButton.OK);
            }
        }

        #endregion


    }
}
