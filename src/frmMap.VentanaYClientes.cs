/*
 * Handles the map window's input and its client data. Mouse and keyboard handlers rotate the map,
 * show the pointer's coordinates while Left Ctrl is held, toggle the side panels and switch the
 * map between road view, aerial with labels and aerial without labels. The current mode is kept
 * only in the buttons' IsEnabled and Content values, and the shortcut keys read those values back.
 * Filter boxes and layer checkboxes reload the client grid (and other layers) and then call
 * DibujarMarcasEnElMapa. Selecting a grid row centres the map on that client and loads its quote
 * history through the shared connection con, which is opened and closed around each query.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Data.SqlClient;
using System.Data;
using System.Windows.Media.Effects;
using Microsoft.Win32;




//para los eventos del mouse para el mapa
using Microsoft.Maps.MapControl.WPF;
using System.Windows.Media.Animation;

using System.Xml.Xsl;

namespace MapView___MeldaZa
{
    /// <summary>
    /// Interaction logic for frmMap.xaml
    /// </summary>
    public partial class frmMap : Window
    {

        /// <summary>
        /// Each click turns the map by lowering its heading one degree, so a heading of 0 becomes
        /// -1; any exception is swallowed.
        /// </summary>
        private void Image_MouseLeftButtonDown_3(object sender, MouseButtonEventArgs e)
        {
            try
            {
                
                

                myMap.Heading = myMap.Heading - 1;

                
            }
            catch (Exception ex)
            {


            }
        }



        private void myMap_MouseMove(object sender, MouseEventArgs e)
        {
            // Coordinates are only computed while Left Ctrl keeps the panel visible, so ordinary
            // mouse moves over the map cost nothing.
            if (Panel_coordenadas.Visibility == Visibility.Visible)
            {
                // The pointer position is turned into a map location. The format pads the whole
                // part to three digits and keeps nine decimals, so -25.3 shows as
                // "-025.300000000".
                Point position = e.GetPosition(this);
                Location location = myMap.ViewportPointToLocation(position);


                lbl_latitud.Content = location.Latitude.ToString("000.000000000");
                lbl_longitud.Content = location.Longitude.ToString("000.000000000");



            }
        }

        //En cuanto se active la ventana, se quita el efecto blur de los paneles si es que tenia
        private void Window_Activated(object sender, EventArgs e)
        {
            QuitarEfecto(this);
        }

        private void Window_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Escape clears the search box, which reloads the client list through its TextChanged
            // handler when the text was not already empty. It also leaves the pick mode when its
            // cancel button is on screen.
            if (e.Key == Key.Escape)
            {
                
                lbl_cancel_buscar_MouseLeftButtonDown(null, null);
                if (btn_texto_cancelar.Visibility == Visibility.Visible)
                {
                    btn_texto_cancelar_Click(null, null);
                }
            }

            if (e.Key == Key.Oem5)  // ' para el boton | en teclado latino
            {
                // The checkbox is flipped explicitly; a null (indeterminate) value is treated as
                // checked and becomes false.
                if (chkMostrarTexto.IsChecked == false)
                {
                    chkMostrarTexto.IsChecked = true;
                }
                else
                {
                    chkMostrarTexto.IsChecked = false;
                }
            }

            // Left Ctrl shows the coordinates panel; Window_KeyUp hides it again.
            if (e.Key == Key.LeftCtrl)
            {
                Panel_coordenadas.Visibility = Visibility.Visible;
            }

            // C copies latitude and longitude, separated by two spaces, but only while the
            // coordinates panel is shown.
            if (e.Key == Key.C && Panel_coordenadas.Visibility == Visibility.Visible)
            {
                Clipboard.SetText((lbl_latitud.Content.ToString() + "  " + lbl_longitud.Content.ToString()));
            }

            if (e.Key == Key.F1)
            {
                // F1 toggles the left panel only when one of its show or hide buttons is visible.
                // If both are hidden, the key does nothing.
                if (btn_mostrar_izq.Visibility == Visibility.Visible ||
                    btn_ocultar_izq.Visibility == Visibility.Visible)
                {
                    if (Panel_izq.Visibility == Visibility.Visible)
                    {
                        btn_ocultar_izq_Click(null, null);
                    }
                    else
                    {
                        btn_mostrar_izq_Click(null, null);
                    }
                }
            }

            if (e.Key == Key.F2)
            {
                // F2 works like F1, for the right panel.
                if (btn_mostrar_der.Visibility == Visibility.Visible ||
                    btn_ocultar_der.Visibility == Visibility.Visible)
                {
                    if (Panel_der.Visibility == Visibility.Visible)
                    {
                        btn_ocultar_der_Click(null, null);
                    }
                    else
                    {
                        btn_mostrar_der_Click(null, null);
                    }
                }
            }

            if (e.Key == Key.F3)
            {
                // F3 and F4 call a mode's handler only when that mode's button is enabled, which
                // means the map is not already in that mode.
                if (btn_texturas_1.IsEnabled == true)
                {
                    btn_texturas_1_Click(null, null);
                }
            }

            if (e.Key == Key.F4)
            {
                if (btn_simple_1.IsEnabled == true)
                {
                    btn_simple_1_Click(null, null);
                }
            }

            if (e.Key == Key.F5)
            {
                // The textures button is disabled only while aerial mode is on, so F5 toggles the
                // labels only in aerial view, as the text buttons themselves do.
                if (btn_texturas_1.IsEnabled == false)
                {
                    btn_texto_1_Click(null, null);
                }
            }
            
            if (e.Key == Key.F9)
            {
                // F9 runs the same full refresh as the refresh image.
                img_actualizar_MouseLeftButtonDown(null, null);
            }
        }

        private void Window_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == Key.LeftCtrl)
            {
                // While the map cursor is Pen, the coordinates stay on screen after Ctrl is
                // released; btn_texto_cancelar_Click hides them when that mode ends.
                if (myMap.Cursor != Cursors.Pen)
                {
                    Panel_coordenadas.Visibility = Visibility.Hidden;
                    lbl_latitud.Content = "";
                    lbl_longitud.Content = "";
                }
            }
        }

        private void AplicarEfecto(Window win)
        {
            // The window is blurred with a radius of 5 while a dialog it owns is open.
            BlurEffect Efecto = new BlurEffect();
            Efecto.Radius = 5;
            win.Effect = Efecto;
        }

        private void QuitarEfecto(Window win)
        {
            win.Effect = null;
        }

        private void image1_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Acercade frm = new Acercade();
            frm.Owner = this;
            // The blur is applied before ShowDialog because ShowDialog blocks until the About
            // window closes. When it closes, this window is activated again and Window_Activated
            // clears the blur.
            AplicarEfecto(this);
            frm.ShowDialog();
        }

        private void btn_mostrar_izq_Click(object sender, RoutedEventArgs e)
        {
            // The mode buttons come in two copies. The _1 set is shown with the left panel and the
            // _2 set while the panel is hidden, so only one set is visible at a time.
            Panel_izq.Visibility = Visibility.Visible;
            btn_ocultar_izq.Visibility = Visibility.Visible;
            btn_mostrar_izq.Visibility = Visibility.Hidden;
            btn_texturas_1.Visibility = Visibility.Visible;
            btn_simple_1.Visibility = Visibility.Visible;
            btn_texturas_2.Visibility = Visibility.Hidden;
            btn_simple_2.Visibility = Visibility.Hidden;
            btn_texto_1.Visibility = Visibility.Visible;
            btn_texto_2.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// This is the exact inverse of btn_mostrar_izq_Click. A control added to one of the two
        /// methods must also be added to the other, or the two sets drift apart.
        /// </summary>
        private void btn_ocultar_izq_Click(object sender, RoutedEventArgs e)
        {
            Panel_izq.Visibility = Visibility.Hidden;
            btn_ocultar_izq.Visibility = Visibility.Hidden;
            btn_mostrar_izq.Visibility = Visibility.Visible;
            btn_texturas_1.Visibility = Visibility.Hidden;
            btn_simple_1.Visibility = Visibility.Hidden;
            btn_texturas_2.Visibility = Visibility.Visible;
            btn_simple_2.Visibility = Visibility.Visible;
            btn_texto_1.Visibility = Visibility.Hidden;
            btn_texto_2.Visibility = Visibility.Visible;
        }

        private void btn_ocultar_der_Click(object sender, RoutedEventArgs e)
        {
            Panel_der.Visibility = Visibility.Hidden;
            btn_ocultar_der.Visibility = Visibility.Hidden;
            btn_mostrar_der.Visibility = Visibility.Visible;
        }

        private void btn_mostrar_der_Click(object sender, RoutedEventArgs e)
        {
            Panel_der.Visibility = Visibility.Visible;
            btn_ocultar_der.Visibility = Visibility.Visible;
            btn_mostrar_der.Visibility = Visibility.Hidden;
        }

        private void btn_simple_1_Click(object sender, RoutedEventArgs e)
        {
            MostrarMapaSimple();
            
        }

        private void btn_simple_2_Click(object sender, RoutedEventArgs e)
        {
            MostrarMapaSimple();
           
        }

        /// <summary>
        /// Road mode disables its own button and the text toggle, and enables the textures buttons.
        /// It resets both text buttons to "Texto ¡" so the next switch to aerial starts with labels
        /// shown, which matches AerialMode(true).
        /// </summary>
        private void MostrarMapaSimple()
        {
            myMap.Mode = new RoadMode();
            btn_simple_1.IsEnabled = false;
            btn_simple_2.IsEnabled = false;
            btn_texturas_1.IsEnabled = true;
            btn_texturas_2.IsEnabled = true;
            btn_texto_1.IsEnabled = false;
            btn_texto_1.Content = "Texto ¡";
            btn_texto_2.Content = "Texto ¡";
            btn_texto_2.IsEnabled = false;
        }

        private void btn_texturas_1_Click(object sender, RoutedEventArgs e)
        {
            MostrarMapaTexturas();
        }

        private void btn_texturas_2_Click(object sender, RoutedEventArgs e)
        {
            MostrarMapaTexturas();
        }

        /// <summary>
        /// AerialMode(true) shows aerial imagery with labels. Both copies of every button are
        /// updated together so either set reflects the same mode.
        /// </summary>
        private void MostrarMapaTexturas()
        {
            myMap.Mode = new AerialMode(true);
            btn_simple_1.IsEnabled = true;
            btn_simple_2.IsEnabled = true;
            btn_texturas_1.IsEnabled = false;
            btn_texturas_2.IsEnabled = false;
            btn_texto_1.IsEnabled = true;
            btn_texto_2.IsEnabled = true;

        }

        private void btn_texto_2_Click(object sender, RoutedEventArgs e)
        {
            MostrarMapaTexto();
        }

        private void btn_texto_1_Click(object sender, RoutedEventArgs e)
        {
            MostrarMapaTexto();
        }

        private void MostrarMapaTexto()
        {
            // The current label state is read only from btn_texto_1's content. "Texto ¡" means
            // labels are shown, so the switch goes to AerialMode(false) without labels; any other
            // content switches labels back on.
            if (btn_texto_1.Content.ToString() == "Texto ¡")
            {
                btn_texto_1.Content = "Texto !";
                btn_texto_2.Content = "Texto !";

                myMap.Mode = new AerialMode(false);
            }
            else
            {
                btn_texto_1.Content = "Texto ¡";
                btn_texto_2.Content = "Texto ¡";
                myMap.Mode = new AerialMode(true);
            }
        }

        private void img_actualizar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // All map children are removed first, so a layer whose checkbox is now unchecked does
            // not keep old marks. Each checked layer is then reloaded, and the marks are drawn
            // once at the end.
            myMap.Children.Clear();

            if (ch_clientes.IsChecked == true)
            {
                CargarClientes();
            }

            if (ch_pedidos.IsChecked == true)
            {
                CargarPedidos();
            }

            if (ch_notificacionespedidos.IsChecked == true)
            {
                CargarNotificacionesPedidos();
            }

            if (ch_ventas.IsChecked == true)
            {
                CargarVentas();
            }

            if (ch_notificacionesventas.IsChecked == true)
            {
                CargarNotificacionesVentas();
            }


            if (ch_cobros.IsChecked == true)
            {
                CargarCobros();
            }

            if (ch_notificacionescobros.IsChecked == true)
            {
                CargarNotificacionesCobros();
            }


            DibujarMarcasEnElMapa();


            lbl_ultima_act.Text = DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss");
        }

        private void CheckBox_SIONO(object sender, RoutedEventArgs e)
        {
            // The layer boxes fire while InitializeComponent sets IsChecked, before the grids
            // exist; the constructor draws every layer once the lists are loaded.
            if (IsInitialized)
            { DibujarMarcasEnElMapa(); }
        }

        private void btn_texto_cancelar_Click(object sender, RoutedEventArgs e)
        {
            // The automatic-refresh boxes are re-checked only if their flags were set, so the
            // flags are read here before being reset below.
            if (sw_chk_auto_izq)
            {
                chk_automaticamente.IsChecked = true;
            }

            if (sw_chk_auto_der)
            {
                chk_der_auto.IsChecked = true;
            }
            // The context menu is removed, the cursor goes back to Cross and the panels' show
            // buttons return. The layers are then refreshed.
            this.myMap.ContextMenu = null;
            myMap.Cursor = Cursors.Cross;
            sw_chk_auto_izq = false;
            sw_chk_auto_der = false;
            Panel_coordenadas.Visibility = Visibility.Hidden;
            btn_texto_cancelar.Visibility = Visibility.Hidden;
            btn_mostrar_izq.Visibility = Visibility.Visible;
            btn_mostrar_der.Visibility = Visibility.Visible;

            img_actualizar_MouseLeftButtonDown(null, null);
        }

        /// <summary>
        /// Loads active clients into the grid. The count query counts only clients that have both
        /// GPS values, while the list query has no GPS filter. For example, 120 listed clients with
        /// 100 located gives a row count of 120 and a mark count of 100.
        /// </summary>
        private void CargarUbicaciones()
        {

            lbl_cant_reg.Content = "Conectando a BD.";
            try
            {
                SqlCommand cmd = new SqlCommand();
                cmd.CommandType = CommandType.Text;
                cmd.CommandText = "SELECT COUNT(CODCLIENTE) FROM CLIENTES WHERE GPS_LATITUD IS NOT NULL AND GPS_LONGITUD IS NOT NULL AND CLIENTEACTIVO = 1";

                cmd.Connection = con;

                SqlCommand cmd2 = new SqlCommand();
                cmd2.CommandType = CommandType.Text;
                cmd2.CommandText = "SELECT CODCLIENTE, LTRIM(RTRIM(NUMCLIENTE)) as NUMCLIENTE, LTRIM(RTRIM(APELLIDO)) as NOMBREAPELLIDO, LTRIM(RTRIM(DIRECCION)) as DIRECCION, LTRIM(RTRIM(Z.DESZONA)) AS ZONA, '' as BARRIO, LTRIM(RTRIM(GPS_LATITUD)) as GPS_LATITUD, LTRIM(RTRIM(GPS_LONGITUD)) as GPS_LONGITUD, FECGRACENSO FROM CLIENTES C JOIN ZONA Z ON C.CODZONA = Z.CODZONA AND C.CLIENTEACTIVO = 1";
                cmd2.Connection = con;
                
                // Both commands use the shared connection con, which is opened only if it is
                // closed.
                if (con.State == ConnectionState.Closed)
                {
                    con.Open();
                }

                try
                {

                    // The reader only tests whether there are rows. It is closed before the
                    // adapter fills the table, because a SqlConnection without multiple active
                    // result sets allows only one open reader at a time.
                    SqlDataReader sdr = cmd2.ExecuteReader();
                    DataTable dt = new DataTable();

                    if (sdr.HasRows)
                    {
                        sdr.Close();
                        SqlDataAdapter da = new SqlDataAdapter(cmd2);


                        da.Fill(dt);
                        dgv_clientes.ItemsSource = dt.DefaultView;

                        // The count runs only when there are rows. With no rows, the mark-count
                        // label keeps its previous value.
                        lbl_cant_mar_clientes.Content = cmd.ExecuteScalar();
                    }
                    else
                    {
                        sdr.Close();
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Exception al ejecutar consultas de la BD: " + ex, "Error", MessageBoxButton.OK);
                }

                // con is closed whether the queries succeeded or not. If opening it fails, the
                // outer catch only shows the connection error in the label.
                con.Close();
                lbl_cant_reg.Content = dgv_clientes.Items.Count;
                lbl_ultima_act.Text = DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss");
            }

            catch (Exception ex)
            {
                lbl_cant_reg.Content = "Error al conectar BD.";

            }
        }

        /// <summary>
        /// Runs a contains-match search on client number or surname with a parameter, so any text
        /// in the search box stays a value and is never part of the SQL. An empty result clears the
        /// grid.
        /// </summary>
        private void BUSCARUbicaciones()
        {
            myMap.Children.Clear();

            lbl_cant_reg.Content = "Conectando a BD.";
            try
            {
                SqlCommand cmd = new SqlCommand();
                cmd.CommandType = CommandType.Text;
                cmd.Connection = con;

                SqlCommand cmd2 = new SqlCommand();
                cmd2.CommandType = CommandType.Text;
                cmd2.Connection = con;

                cmd.CommandText = "SELECT COUNT(CODCLIENTE) FROM CLIENTES WHERE GPS_LATITUD IS NOT NULL AND GPS_LONGITUD IS NOT NULL AND (NUMCLIENTE like '%' + @buscar + '%' OR APELLIDO like '%' + @buscar + '%') AND CLIENTEACTIVO = 1 ";
                cmd2.CommandText = "SELECT CODCLIENTE, LTRIM(RTRIM(NUMCLIENTE)) as NUMCLIENTE, LTRIM(RTRIM(APELLIDO)) as NOMBREAPELLIDO, LTRIM(RTRIM(DIRECCION)) as DIRECCION, LTRIM(RTRIM(Z.DESZONA)) AS ZONA, '' as BARRIO, LTRIM(RTRIM(GPS_LATITUD)) as GPS_LATITUD, LTRIM(RTRIM(GPS_LONGITUD)) as GPS_LONGITUD, FECGRACENSO, RTRIM(RC.DESRUBROCLIENTE) as RUBRO FROM CLIENTES C JOIN ZONA Z ON C.CODZONA = Z.CODZONA JOIN RUBROCLIENTE RC ON RC.CODRUBROCLIENTE = C.CODRUBROCLIENTE WHERE (NUMCLIENTE like '%' + @buscar + '%' OR APELLIDO like '%' + @buscar + '%') AND C.CLIENTEACTIVO = 1 ";
                cmd.Parameters.AddWithValue("@buscar", txt_buscar.Text);
                cmd2.Parameters.AddWithValue("@buscar", txt_buscar.Text);

                
                if (con.State == ConnectionState.Closed)
                {
                    con.Open();
                }

                try
                {
                    // Here the count runs before the reader opens, so the reader is the only
                    // command active on the connection when it runs.
                    lbl_cant_mar_clientes.Content = cmd.ExecuteScalar(); ;



                    SqlDataReader sdr = cmd2.ExecuteReader();
                    DataTable dt = new DataTable();

                    if (sdr.HasRows)
                    {
                        sdr.Close();
                        SqlDataAdapter da = new SqlDataAdapter(cmd2);


                        da.Fill(dt);
                        dgv_clientes.ItemsSource = dt.DefaultView;

                        
                    }
                    else
                    {
                        sdr.Close();
                        dgv_clientes.ItemsSource = null;
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Exception al ejecutar consultas de busqueda en la BD: " + ex, "Error", MessageBoxButton.OK);
                }

                con.Close();
                lbl_cant_reg.Content = dgv_clientes.Items.Count;
                lbl_ultima_act.Text = DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss");
            }

            catch (Exception ex)
            {
                lbl_cant_reg.Content = "Error al conectar BD.";

            }
        }


        //Cargar todos los CLIENTES en la lista
        private void CargarClientes()
        {
            // Builds both queries from a template. Each placeholder {@1}, {@2} and {@3} is
            // replaced either by an AND clause or by an empty string. Every placeholder must be
            // replaced in both strings before they are run.
            myMap.Children.Clear();
            string cmd = "SELECT COUNT(CODCLIENTE) FROM CLIENTES C JOIN RUBROCLIENTE RC ON RC.CODRUBROCLIENTE = C.CODRUBROCLIENTE WHERE GPS_LATITUD IS NOT NULL AND GPS_LONGITUD IS NOT NULL {@1} {@2} {@3} ";
            string cmd2 = "SELECT CODCLIENTE, LTRIM(RTRIM(NUMCLIENTE)) as NUMCLIENTE, LTRIM(RTRIM(APELLIDO)) as NOMBREAPELLIDO, LTRIM(RTRIM(DIRECCION)) as DIRECCION, LTRIM(RTRIM(Z.DESZONA)) AS ZONA, '' as BARRIO, isnull(LTRIM(RTRIM(GPS_LATITUD)), '') as GPS_LATITUD, isnull(LTRIM(RTRIM(GPS_LONGITUD)), '') as GPS_LONGITUD, FECGRACENSO, RTRIM(RC.DESRUBROCLIENTE) as RUBRO FROM CLIENTES C JOIN ZONA Z ON C.CODZONA = Z.CODZONA JOIN RUBROCLIENTE RC ON RC.CODRUBROCLIENTE = C.CODRUBROCLIENTE WHERE C.CODCLIENTE <> 0 {@1} {@2} {@3} ";

            if (txt_buscar.Text.Trim() == "")
            {
                cmd = cmd.Replace("{@1}", "");
                cmd2 = cmd2.Replace("{@1}", "");
            }
            else
            {
                // Single quotes are doubled so the text stays inside the SQL string literal. For
                // example, O'Hara becomes O''Hara and matches a stored O'Hara.
                string buscar = txt_buscar.Text.Replace("'", "''");
                cmd = cmd.Replace("{@1}", "AND (NUMCLIENTE like'%" + buscar + "%' OR APELLIDO like'%" + buscar + "%') ");
                cmd2 = cmd2.Replace("{@1}", "AND (NUMCLIENTE like'%" + buscar + "%' OR APELLIDO like'%" + buscar + "%') ");
            }


            if (txt_vendedorC.Text.Trim() == "")
            {
                cmd = cmd.Replace("{@2}", "");
                cmd2 = cmd2.Replace("{@2}", "");
            }
            else
            {
                // The vendor is found through a subquery on NUMVENDEDOR. If no vendor has that
                // number, the subquery returns NULL and no client matches. If several vendors do,
                // SQL Server raises an error, the catch below clears the grid, and another catch
                // blanks the count.
                cmd = cmd.Replace("{@2}", "AND CODVENDEDOR = (SELECT CODVENDEDOR FROM VENDEDOR WHERE NUMVENDEDOR = '" + txt_vendedorC.Text.Replace("'", "''") + "' ) ");
                cmd2 = cmd2.Replace("{@2}", "AND CODVENDEDOR = (SELECT CODVENDEDOR FROM VENDEDOR WHERE NUMVENDEDOR = '" + txt_vendedorC.Text.Replace("'", "''") + "' ) ");
            }

            if (txtBuscarRubro.Text.Trim() == "")
            {
                cmd = cmd.Replace("{@3}", "");
                cmd2 = cmd2.Replace("{@3}", "");
            }
            else
            {
                cmd = cmd.Replace("{@3}", " AND RTRIM(RC.DESRUBROCLIENTE) like'%" + txtBuscarRubro.Text.Replace("'", "''") + "%' ");
                cmd2 = cmd2.Replace("{@3}", " AND RTRIM(RC.DESRUBROCLIENTE) like'%" + txtBuscarRubro.Text.Replace("'", "''") + "%' ");

            }
            try
            {
                // Here too the count needs both GPS values, but the list converts missing GPS to
                // empty strings. dgv_clients_SelectionChanged relies on those empty strings to
                // skip centring the map for such clients.
                lbl_cant_mar_clientes.Content = MisFunciones.ConsultarDatoRapido(cmd);
            }
            catch (Exception)
            {
                lbl_cant_mar_clientes.Content = "";
            }

            try
            {
                dgv_clientes.ItemsSource = MisFunciones.ExtraerTabla(cmd2).DefaultView;
            }
            catch (Exception)
            {
                dgv_clientes.ItemsSource = null;
            }

            lbl_cant_reg.Content = dgv_clientes.Items.Count;
            lbl_ultima_act.Text = DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss");
        }

        private void txt_vendedorC_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The vendor name label is looked up first, and then the client list is filtered by
            // the same vendor number.
            lbl_desvendedorC.Content = MisFunciones.ConsultarDatoRapido("SELECT RTRIM(DESVENDEDOR) FROM VENDEDOR WHERE NUMVENDEDOR = '" + txt_vendedorC.Text.Replace("'", "''") + "' ");

            BusquedaDeClientes();
        }

        private void txt_buscar_TextChanged(object sender, TextChangedEventArgs e)
        {
            BusquedaDeClientes();
        }

        private void BusquedaDeClientes()
        {
            // The cancel link is shown on every search, including the one caused by clearing the
            // box.
            lbl_cancel_buscar.Visibility = Visibility.Visible;

            CargarClientes();
            DibujarMarcasEnElMapa();
        }

        private void txt_buscar_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape && lbl_cancel_buscar.Visibility == Visibility.Visible)
            {
                lbl_cancel_buscar_MouseLeftButtonDown(null, null);
            }
        }

        private void lbl_cancel_buscar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Clearing the text raises txt_buscar_TextChanged, which reloads the clients without
            // the search filter.
            txt_buscar.Text = "";
        }

        private void dgv_clientes_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                if (dgv_clientes.SelectedIndex != -1)
                {
                    // The column positions follow the select list of the client queries: 0
                    // CODCLIENTE, 1 NUMCLIENTE, 2 NOMBREAPELLIDO, 3 DIRECCION, 4 ZONA, 5 BARRIO, 6
                    // GPS_LATITUD, 7 GPS_LONGITUD. Changing the queries' column order breaks these
                    // indexes.
                    str_seleccionado = ((dgv_clientes.Items[dgv_clientes.SelectedIndex] as DataRowView).Row.ItemArray)[1].ToString();

                    object latitud = (dgv_clientes.Items[dgv_clientes.SelectedIndex] as DataRowView).Row.ItemArray[6];
                    // The map is centred only when both coordinates are non-empty. Clients without
                    // GPS still get their history and details below.
                    if (latitud.ToString() != "")
                    {
                        object longitud = (dgv_clientes.Items[dgv_clientes.SelectedIndex] as DataRowView).Row.ItemArray[7];
                        if (longitud.ToString() != "")
                        {
                            object nomb = (dgv_clientes.Items[dgv_clientes.SelectedIndex] as DataRowView).Row.ItemArray[1];

                            Location _locacion = new Location() { Latitude = Convert.ToDouble(latitud), Longitude = Convert.ToDouble(longitud) };
                            myMap.Center = _locacion;
                            myMap.ZoomLevel = 20;
                            Quitar_Ultima_Marca_Del_Mapa();
                            Formatear_Marca_para_el_mapa("SUPER_CLIENTE", nomb.ToString(), _locacion, 0);
                            
                            // The pointer is moved to the map's centre on the screen, where the
                            // map was just centred, which is where the new mark sits.
                            MoverCursorAlCentroDelMapa();
                            
                        }
                    }


                    object cod = (dgv_clientes.Items[dgv_clientes.SelectedIndex] as DataRowView).Row.ItemArray[0];

                    if (Panel_der.Visibility == System.Windows.Visibility.Collapsed)
                    {
                        btn_mostrar_der_Click(null, null);
                    }

                    SqlCommand cmd = new SqlCommand();
                    cmd.CommandType = CommandType.Text;
                    // One row per quote date for this client, newest first. Taking the first 11
                    // characters of the default text form keeps the date part and drops the time.
                    // The total is exempt plus taxed plus VAT minus discount, with nulls counted
                    // as 0, cast to numeric with no scale so the decimals are dropped. MAX picks
                    // one vendor name when several share a date.
                    cmd.CommandText = " select SUBSTRING(CAST(FECHAPRESUPUESTO as VARCHAR),0,12) as FECHA, max(v.DESVENDEDOR) as VENDEDOR, cast( cast(sum(isnull(TOTALEXENTA,0)) + sum(isnull(TOTALGRAVADA,0)) + sum(isnull(TOTALIVA,0)) - sum(isnull(TOTALDESCUENTO,0)) as numeric) as varchar) as VALOR  from PRESUPUESTOVENTAS p  join VENDEDOR v on v.CODVENDEDOR = p.CODVENDEDOR  where CODCLIENTE = @codcliente group by FECHAPRESUPUESTO  order by FECHAPRESUPUESTO desc ";
                    cmd.Parameters.AddWithValue("@codcliente", cod);
                    cmd.Connection = con;

                    if (con.State == ConnectionState.Closed)
                    {
                        con.Open();
                    }

                    try
                    {

                        SqlDataReader sdr = cmd.ExecuteReader();
                        DataTable dt = new DataTable();

                        // The history query follows the same pattern as the client query: the
                        // reader is closed before the adapter fills the table, and an empty
                        // history clears the grid.
                        if (sdr.HasRows)
                        {
                            sdr.Close();
                            SqlDataAdapter da = new SqlDataAdapter(cmd);


                            da.Fill(dt);
                            dgv_historial.ItemsSource = dt.DefaultView;
                        }
                        else
                        {
                            sdr.Close();
                            dgv_historial.ItemsSource = null;
                        }
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("Exception al ejecutar consulta del historial de la BD: " + ex, "Error", MessageBoxButton.OK);
                    }

                    con.Close();

                    try
                    {
                        // The detail labels are filled in their own try block, so a failure here
                        // is ignored and does not show the error message below.
                        object nombre = (dgv_clientes.Items[dgv_clientes.SelectedIndex] as DataRowView).Row.ItemArray[2];
                        object direccion = (dgv_clientes.Items[dgv_clientes.SelectedIndex] as DataRowView).Row.ItemArray[3];
                        object zona = (dgv_clientes.Items[dgv_clientes.SelectedIndex] as DataRowView).Row.ItemArray[4];
                        object barrio = (dgv_clientes.Items[dgv_clientes.SelectedIndex] as DataRowView).Row.ItemArray[5];
                        lbl_cliente.Content = nombre;
                        lbl_direccion.Content = direccion;
                        lbl_barrio.Content = barrio;
                        lbl_zona.Content = zona;
                    }
                    catch (Exception a)
                    {
                    }
                }
            }
            catch (Exception senderr)
            {
                MessageBox.Show("El mensaje de error:" + Environment.NewLine + senderr.ToString(), "Error");
            }
        }

        private void rb_numcliente_Checked(object sender, RoutedEventArgs e)
        {
            // The filter name is stored, and the search is re-run only when there is search text.
            _buscar_filtro = "NUMCLIENTE";
            if (txt_buscar.Text != "")
            {
                BUSCARUbicaciones();
                DibujarMarcasEnElMapa();
            }
        }

        private void rb_nombre_Checked(object sender, RoutedEventArgs e)
        {
            _buscar_filtro = "NOMBRE";
            if (txt_buscar.Text != "")
            {
                BUSCARUbicaciones();
                DibujarMarcasEnElMapa();
            }
        }



        private void rb_exacta_Checked(object sender, RoutedEventArgs e)
        {
            if (txt_buscar.Text != "")
            {
                BUSCARUbicaciones();
                DibujarMarcasEnElMapa();
            }
        }

        private void rb_similar_Checked(object sender, RoutedEventArgs e)
        {
            if (txt_buscar.Text != "")
            {
                BUSCARUbicaciones();
                DibujarMarcasEnElMapa();
            }
        }

        private void txt_vendedor_pedido_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The vendor number is copied into the clients' vendor box. That raises
            // txt_vendedorC_TextChanged, which filters the client list by the same vendor.
            txt_vendedorC.Text = txt_vendedor_pedido.Text.Trim();

            if (txt_vendedor_pedido.Text.Trim() == "")
            {
                // With no vendor, the route trace is switched off. With a vendor, it is switched
                // on unless _sw_ocultar_recorrido_pedido is set.
                _sw_filtro_vendedor_pedido = false;
                chkTrazarPedidos.IsChecked = false;
                lbl_desvendedor_pedido.Content = "";
                CargarPedidos();
                DibujarMarcasEnElMapa();
            }
            else
            {
                _sw_filtro_vendedor_pedido = true;
                if (!_sw_ocultar_recorrido_pedido)
                {
                    chkTrazarPedidos.IsChecked = true;
                }


                try
                {
                    // If the vendor name lookup fails, only the name is blanked; orders are still
                    // reloaded and redrawn in both branches.
                    lbl_desvendedor_pedido.Content = MisFunciones.ConsultarDatoRapido("SELECT RTRIM(DESVENDEDOR) FROM VENDEDOR WHERE NUMVENDEDOR = '" + txt_vendedor_pedido.Text.Replace("'", "''") + "' ");
                    CargarPedidos();
                    DibujarMarcasEnElMapa();
                }
                catch (Exception)
                {
                    lbl_desvendedor_pedido.Content = "";
                    CargarPedidos();
                    DibujarMarcasEnElMapa();
                }
            }

        }

        private void dt_desde_pedidos_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
        {
            // A change to either end of the order date range reloads the orders and redraws all
            // marks.
            CargarPedidos();
            DibujarMarcasEnElMapa();
        }

        private void dt_hasta_pedidos_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
        {
            CargarPedidos();
            DibujarMarcasEnElMapa();
        }

        private void PreparacionesPedidos()
        {
            // Setting the dates can raise the date-changed handlers, which reload orders. The grid
            // is cleared after that, so it starts out empty.
            dt_desde_pedidos.SelectedDate = DateTime.Now;
            dt_hasta_pedidos.SelectedDate = DateTime.Now;
            dgv_pedidos.ItemsSource = null;
        }

        private void CargarPedidos()
        {
            // Every order reload in this file goes through this method.
            CargarPedidos2();
        }
    }
}
