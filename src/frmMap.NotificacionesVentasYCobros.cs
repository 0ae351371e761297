/*
 * Code-behind for two panels of the map window: sales notifications and payment collections, each
 * with a grid, a filter by seller or collector code, and pop-up search grids for choosing that
 * code. Selecting a row in either main grid opens the right panel if auto-open is checked and
 * switches to the matching detail tab. It then centres the map on the row's GPS columns at zoom
 * 20, swaps the highlight marker, and fills the detail controls from further queries. In the
 * search pop-ups, the numeric-keypad asterisk opens the pop-up, typing refills its grid, Enter or
 * a double-click copies the chosen code into the filter box, and Escape closes it. A filter box
 * that becomes empty turns its flag off; any other text turns it on. Either way, the list is
 * reloaded and the map markers redrawn. All queries share the window's connection field con; most
 * handlers open it only when closed and close it again afterwards, so calls run strictly one after
 * another on the UI thread.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Maps.MapControl.WPF;
using System.Linq.Expressions;
using System.Windows.Markup;
using System.Windows.Threading;
using System.Data.SqlClient;
using System.Data;

namespace MapView___MeldaZa
{
    public partial class frmMap : Window
    {
        /// <summary>
        /// Handles selection in dgv_notificaciones. Column 0 of the selected row is the
        /// notification code, and columns 4 and 5 are latitude and longitude. The coordinates move
        /// the map only when both are present. The date, seller and client fields and the
        /// notification-type grid are always refilled from the database by code.
        /// </summary>
        private void dgv_clientes_3_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Any exception not caught further down, including a failed coordinate conversion or a
            // failed scalar query, ends here and shows the full exception text. Every step after
            // the failing one is skipped.
            try
            {
                // SelectionChanged also fires when the selection is cleared, for example when the
                // grid's source is replaced, and then SelectedIndex is -1 and nothing is done.
                if (dgv_notificaciones.SelectedIndex != -1)
                {
                    // IsChecked is a nullable bool, so "== true" leaves the panel closed when the
                    // box is unchecked or indeterminate. The click handler is called directly with
                    // null arguments.
                    if (Panel_der.Visibility == System.Windows.Visibility.Collapsed && chk_der_auto.IsChecked == true)
                    {
                        btn_mostrar_der_Click(null, null);
                    }

                    // Switching tabs first makes the detail controls filled below the visible
                    // ones.
                    _tabdetalles.SelectedItem = _tabVenta;
                    _tabVentaC.SelectedItem = _subTabNotificacionVenta;

                    // The code is trimmed here because it is concatenated straight into the three
                    // scalar queries and the detail query below.
                    string codnotif = (dgv_notificaciones.Items[dgv_notificaciones.SelectedIndex] as DataRowView).Row.ItemArray[0].ToString().Trim();

                    object y,x;
                    // A NULL in the database arrives as DBNull, whose ToString() is the empty
                    // string, so a notification without latitude skips the map move entirely.
                    y = (dgv_notificaciones.Items[dgv_notificaciones.SelectedIndex] as DataRowView).Row.ItemArray[4];
                    if (y.ToString() != "")
                    {
                        x = (dgv_notificaciones.Items[dgv_notificaciones.SelectedIndex] as DataRowView).Row.ItemArray[5];
                        if (x.ToString() != "")
                        {
                            Location newLocation = new Location();
                            newLocation.Latitude = Convert.ToDouble(y);
                            newLocation.Longitude = Convert.ToDouble(x);

                            // Establece el centro del mapa en la ubicación calculada
                            myMap.Center = newLocation;

                            // Ajusta el nivel de zoom del mapa para resaltar la ubicación
                            myMap.ZoomLevel = 20;
                            // The old marker is removed before the new one is formatted, so the
                            // new marker is not itself the one taken off. The marker gets the
                            // "SUPER_NOTIF_VENTA" label, the notification code and 0 as its last
                            // argument.
                            Quitar_Ultima_Marca_Del_Mapa();
                            Formatear_Marca_para_el_mapa("SUPER_NOTIF_VENTA", codnotif, newLocation, 0);

                            // This moves the mouse pointer near the middle of the map on the
                            // screen, where the map has just been centred on the marker. The -10
                            // shifts it slightly left.
                            MoverCursorAlCentroDelMapa();
                        }
                    }





                    // The three header fields are filled by separate round trips. Each one takes
                    // whatever ConsultarDatoRapido returns for its query, so one missing related
                    // row affects only its own field.
                    det_noti_fecha.Text = MisFunciones.ConsultarDatoRapido("SELECT FECGRA FROM NOTIFICACIONVENTA WHERE CODNOTIFICACION = " + codnotif + " ");
                    det_noti_cobrador.Text = MisFunciones.ConsultarDatoRapido("SELECT RTRIM(LTRIM(C.DESVENDEDOR)) FROM VENDEDOR C JOIN NOTIFICACIONVENTA N ON C.CODVENDEDOR = N.CODVENDEDOR WHERE N.CODNOTIFICACION = " + codnotif + " ");
                    det_noti_cliente.Text = MisFunciones.ConsultarDatoRapido("SELECT RTRIM(LTRIM(C.NOMBRE)) + ' ' + RTRIM(LTRIM(C.APELLIDO)) FROM CLIENTES C JOIN NOTIFICACIONVENTA N ON C.CODCLIENTE = N.CODCLIENTE WHERE N.CODNOTIFICACION = " + codnotif + " ");

                    // The detail grid has its own catch, so a failure here only empties that grid,
                    // without a message box, and the header fields filled above stay as they are.
                    try
                    {
                        dgv_detalle_notificacion.ItemsSource = MisFunciones.ExtraerTabla("SELECT RTRIM(LTRIM(TN.NUMTIPONOTIFICACION)) as NUMTIPONOTIFICACION, RTRIM(LTRIM(TN.DESTIPONOTIFICACION)) as DESTIPONOTIFICACION FROM TIPONOTIFICACION TN JOIN NOTIFICACIONVENTA N ON TN.CODTIPONOTIFICACION = N.CODTIPONOTIFICACION WHERE N.CODNOTIFICACION = " + codnotif + " ").DefaultView;
                    }
                    catch (System.Exception)
                    {
                        dgv_detalle_notificacion.ItemsSource = null;
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("El mensaje de error:" + Environment.NewLine + ex.ToString(), "Error");
            }
        }



        /// <summary>
        /// Commits the highlighted row of the seller search grid. Column 1 is NUMVENDEDOR in the
        /// tables built by BuscaVendedor_NotificacionVenta. Writing it into
        /// txt_vendedor_notificacion_venta changes that box's text, which is what the filter
        /// handler below reacts to.
        /// </summary>
        private void LlevarVendedorNotificacionVenta()
        {
            if (dgv_buscar_vendedor_notificacion_venta.SelectedIndex != -1)
            {
                txt_vendedor_notificacion_venta.Text = (dgv_buscar_vendedor_notificacion_venta.Items[dgv_buscar_vendedor_notificacion_venta.SelectedIndex] as DataRowView).Row.ItemArray[1].ToString().Trim();
                // The search text is cleared and the pop-up hidden only after the code has been
                // read from the grid, because the copy depends on the current selection.
                txt_buscar_vendedor_notificacion_venta.Text = "";
                sp_buscar_vendedor_notificacion_venta.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Enter commits the grid selection, not the typed text, so it does nothing until a row is
        /// highlighted. Escape discards the search and returns focus to the seller code box.
        /// </summary>
        private void txt_buscar_vendedor_notificacion_venta_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Return)//si estan en la lista de backcoors y pulsa enter
            {
                LlevarVendedorNotificacionVenta();
            }
            else if (e.Key == System.Windows.Input.Key.Escape)//si esta en el textbox buscar y pulsa esc
            {
                txt_buscar_vendedor_notificacion_venta.Text = "";
                sp_buscar_vendedor_notificacion_venta.Visibility = Visibility.Hidden;
                txt_vendedor_notificacion_venta.Focus();
            }
        }
        /// <summary>
        /// Runs on every change of the seller code. Empty or whitespace text switches the filter
        /// off. Any other text switches it on and looks up the seller name for the label. For
        /// example, typing "12" sets the flag and fills the label with DESVENDEDOR for NUMVENDEDOR
        /// 12; a number with no VENDEDOR row makes ExecuteScalar return null, which
        /// ConsultarDatoConParametro turns into an empty label while the filter stays on.
        /// </summary>
        private void txt_vendedor_notificacion_venta_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (txt_vendedor_notificacion_venta.Text.Trim() == "")
            {
                _sw_filtro_vendedor_notificacion_venta = false;
                lbl_desvendedor_notificacion_venta.Content = "";
                CargarNotificacionesVentas();
                DibujarMarcasEnElMapa();
            }
            else
            {
                // The filter flag is set before the lookup. If the lookup throws, the label is
                // cleared and the list and map are still reloaded with the filter.
                _sw_filtro_vendedor_notificacion_venta = true;
                // Both branches reload the notifications and redraw the markers, so the list
                // always follows the current flag, whether the name lookup worked or not.
                try
                {
                    lbl_desvendedor_notificacion_venta.Content = ConsultarDatoConParametro("SELECT DESVENDEDOR FROM VENDEDOR WHERE NUMVENDEDOR = @numero ", "@numero", txt_vendedor_notificacion_venta.Text);
                    CargarNotificacionesVentas();
                    DibujarMarcasEnElMapa();
                }
                catch (System.Exception)
                {
                    lbl_desvendedor_notificacion_venta.Content = "";
                    CargarNotificacionesVentas();
                    DibujarMarcasEnElMapa();
                }
            }
        }
        /// <summary>
        /// A double-click commits the selection exactly as Enter does in the search box.
        /// </summary>
        private void dgv_buscar_vendedor_notificacion_venta_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (dgv_buscar_vendedor_notificacion_venta.SelectedIndex != -1)
            {
                LlevarVendedorNotificacionVenta();
            }
        }
        /// <summary>
        /// Moving through the search grid copies the highlighted NUMVENDEDOR into the search box as
        /// a preview. The value actually committed is read again from the grid selection.
        /// </summary>
        private void dgv_buscar_vendedor_notificacion_venta_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (dgv_buscar_vendedor_notificacion_venta.SelectedIndex != -1)
            {
                txt_buscar_vendedor_notificacion_venta.Text = (dgv_buscar_vendedor_notificacion_venta.Items[dgv_buscar_vendedor_notificacion_venta.SelectedIndex] as DataRowView).Row.ItemArray[1].ToString().Trim();
            }
        }
        /// <summary>
        /// Clicking this text block closes the seller search like Escape, but without moving focus
        /// back to the code box.
        /// </summary>
        private void TextBlock2_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            txt_buscar_vendedor_notificacion_venta.Text = "";
            sp_buscar_vendedor_notificacion_venta.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Refills the collector search grid on every change of txt_buscarcobrador2C. Empty text
        /// lists every COBRADOR row; other text lists collectors whose number or name contains it.
        /// </summary>
        private void txt_buscarcobrador2_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (txt_buscarcobrador2C.Text.Trim() == "")
            {
                // The three selected columns fix the grid layout: column 1 is NUMCOBRADOR, which
                // the selection and commit handlers below read by position.
                SqlCommand cmd = new SqlCommand();
                cmd.CommandType = CommandType.Text;
                cmd.CommandText = "SELECT CODCOBRADOR, NUMCOBRADOR, DESCOBRADOR FROM COBRADOR";
                cmd.Connection = con;

                // The connection is opened only when closed, but it is closed after the query in
                // every case.
                if (con.State == ConnectionState.Closed)
                {
                    con.Open();
                }

                try
                {
                    // The reader serves only as a HasRows probe and is closed before the adapter
                    // runs. The adapter executes the same command again, and a SqlConnection
                    // allows one open reader at a time unless multiple active result sets are
                    // enabled.
                    SqlDataReader rdr = cmd.ExecuteReader();
                    DataTable dt_listado_personas = new DataTable();
                    if (rdr.HasRows)
                    {
                        rdr.Close();
                        SqlDataAdapter da = new SqlDataAdapter(cmd);
                        da.Fill(dt_listado_personas);
                        dgv_buscarcobradorC_notificacion.ItemsSource = dt_listado_personas.DefaultView;
                    }
                    else
                    {
                        rdr.Close();
                    }
                }
                catch (System.Exception excep)
                {
                    MessageBox.Show("Exception al consultar cobradores!!: " + Environment.NewLine + excep, "Error", MessageBoxButton.OK);
                }
                con.Close();
            }
            else
            {
                SqlCommand cmd = new SqlCommand();
                cmd.CommandType = CommandType.Text;
                // The text goes in as a parameter, but inside LIKE any % or _ typed by the user
                // still acts as a wildcard. For example, "1_" matches every number that has a 1
                // followed by at least one character.
                cmd.CommandText = "SELECT CODCOBRADOR, NUMCOBRADOR, DESCOBRADOR FROM COBRADOR where numcobrador like '%' + @texto + '%' or DESCOBRADOR like '%' + @texto + '%'";
                cmd.Parameters.AddWithValue("@texto", txt_buscarcobrador2C.Text.Trim());
                cmd.Connection = con;

                if (con.State == ConnectionState.Closed)
                {
                    con.Open();
                }
                try
                {
                    SqlDataReader rdr = cmd.ExecuteReader();
                    DataTable dt_listado_personas = new DataTable();
                    if (rdr.HasRows)
                    {
                        rdr.Close();
                        SqlDataAdapter da = new SqlDataAdapter(cmd);
                        da.Fill(dt_listado_personas);
                        dgv_buscarcobradorC_notificacion.ItemsSource = dt_listado_personas.DefaultView;
                    }
                    else
                    {
                        rdr.Close();
                    }
                }
                catch (System.Exception excep)
                {
                    MessageBox.Show("Exception al consultar cobradores!!: " + Environment.NewLine + excep, "Error", MessageBoxButton.OK);
                }
                con.Close();
            }
        }

        /// <summary>
        /// Same key handling as the seller search: Enter commits the highlighted collector, and
        /// Escape clears the search, hides the pop-up and refocuses txt_cobrador2C.
        /// </summary>
        private void txt_buscarcobrador2_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)//si estan en la lista de backcoors y pulsa enter
            {
                LlevarCobrador2();
            }
            else if (e.Key == Key.Escape)//si esta en el textbox buscar y pulsa esc
            {
                txt_buscarcobrador2C.Text = "";
                sp_buscarcobrador2C.Visibility = Visibility.Hidden;
                txt_cobrador2C.Focus();
            }
        }

        /// <summary>
        /// Previews the highlighted NUMCOBRADOR in the search box. The commit in LlevarCobrador2
        /// reads the grid again rather than this text.
        /// </summary>
        private void dgv_buscarcobrador2_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (dgv_buscarcobradorC_notificacion.SelectedIndex != -1)
            {
                txt_buscarcobrador2C.Text = (dgv_buscarcobradorC_notificacion.Items[dgv_buscarcobradorC_notificacion.SelectedIndex] as DataRowView).Row.ItemArray[1].ToString().Trim();
            }
        }
        private void dgv_buscarcobrador2_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (dgv_buscarcobradorC_notificacion.SelectedIndex != -1)
            {
                LlevarCobrador2();
            }
        }



        /// <summary>
        /// Copies column 1 (NUMCOBRADOR) of the highlighted collector into txt_cobrador2C, then
        /// clears the search text and hides the pop-up. With nothing selected it leaves everything
        /// unchanged.
        /// </summary>
        private void LlevarCobrador2()
        {
            if (dgv_buscarcobradorC_notificacion.SelectedIndex != -1)
            {
                txt_cobrador2C.Text = (dgv_buscarcobradorC_notificacion.Items[dgv_buscarcobradorC_notificacion.SelectedIndex] as DataRowView).Row.ItemArray[1].ToString().Trim();
                txt_buscarcobrador2C.Text = "";
                sp_buscarcobrador2C.Visibility = Visibility.Hidden;
            }
        }



        /// <summary>
        /// Key.Multiply is the asterisk on the numeric keypad. Marking the event handled keeps the
        /// asterisk out of the code box, and the collector search pop-up opens with focus in its
        /// search box.
        /// </summary>
        private void txt_cobrador2_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Multiply)
            {
                e.Handled = true;
                sp_buscarcobrador2C.Visibility = Visibility.Visible;
                txt_buscarcobrador2C.Focus();
            }
        }

        /// <summary>
        /// Same shortcut for the seller code box: the keypad asterisk is swallowed and the seller
        /// search pop-up opens with its search box focused.
        /// </summary>
        private void txt_cobrador2_KeyDown_1(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Multiply)
            {
                e.Handled = true;
                sp_buscar_vendedor_notificacion_venta.Visibility = Visibility.Visible;
                txt_buscar_vendedor_notificacion_venta.Focus();
            }
        }

        /// <summary>
        /// Refills the seller search grid from the search text. Empty text lists all VENDEDOR rows;
        /// other text matches number or name by substring. The columns are CODVENDEDOR, NUMVENDEDOR
        /// and DESVENDEDOR, in that order.
        /// </summary>
        private void BuscaVendedor_NotificacionVenta(object sender, TextChangedEventArgs e)
        {
            if (txt_buscar_vendedor_notificacion_venta.Text.Trim() == "")
            {
                dgv_buscar_vendedor_notificacion_venta.ItemsSource = MisFunciones.ExtraerTabla("SELECT CODVENDEDOR, NUMVENDEDOR, DESVENDEDOR FROM VENDEDOR").DefaultView;
            }
            else
            {
                // The adapter's Fill opens a closed connection itself and closes it again
                // afterwards, so no explicit Open is needed. Any failure leaves the grid empty
                // instead of showing a message.
                try
                {
                    SqlCommand cmd = new SqlCommand("SELECT CODVENDEDOR, NUMVENDEDOR, DESVENDEDOR FROM VENDEDOR where numvendedor like '%' + @texto + '%' or DESVENDEDOR like '%' + @texto + '%'", con);
                    cmd.CommandType = CommandType.Text;
                    cmd.Parameters.AddWithValue("@texto", txt_buscar_vendedor_notificacion_venta.Text.Trim());
                    DataTable dt_vendedores = new DataTable();
                    SqlDataAdapter da = new SqlDataAdapter(cmd);
                    da.Fill(dt_vendedores);
                    dgv_buscar_vendedor_notificacion_venta.ItemsSource = dt_vendedores.DefaultView;
                }
                catch (Exception)
                {
                    dgv_buscar_vendedor_notificacion_venta.ItemsSource = null;
                }
            }
        }

        /// <summary>
        /// Changing either end of the date range reloads the payments and redraws the markers
        /// straight away.
        /// </summary>
        private void dt_desdeC_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
        {
            CargarCobros();
            DibujarMarcasEnElMapa();
        }

        private void dt_hastaC_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
        {
            CargarCobros();
            DibujarMarcasEnElMapa();
        }

        /// <summary>
        /// Mirrors the seller filter for payments. For a collector number with no COBRADOR row, the
        /// label is blank and the filter stays on. The subquery in CargarCobros then yields NULL,
        /// CODCOBRADOR = NULL is never true in SQL, and the list comes back empty with a count of
        /// 0.
        /// </summary>
        private void txt_cobrador_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (txt_cobradorC.Text.Trim() == "")
            {
                _sw_filtro_cobrador_cobro = false;
                lbl_descobrador_cobro.Content = "";
                CargarCobros();
                DibujarMarcasEnElMapa();
            }
            else
            {
                _sw_filtro_cobrador_cobro = true;
                try
                {
                    lbl_descobrador_cobro.Content = ConsultarDatoConParametro("SELECT DESCOBRADOR FROM COBRADOR WHERE NUMCOBRADOR = @numero ", "@numero", txt_cobradorC.Text);
                    CargarCobros();
                    DibujarMarcasEnElMapa();
                }
                catch (System.Exception)
                {
                    // A failed collector lookup blanks the name, and the payments are still
                    // reloaded with the filter.
                    lbl_descobrador_cobro.Content = "";
                    CargarCobros();
                    DibujarMarcasEnElMapa();
                }
            }
        }

        /// <summary>
        /// Returns the first column of the first row of a one-parameter query as text. Both null
        /// (no row) and DBNull come back as "". AddWithValue with a string sends the value as
        /// nvarchar.
        /// </summary>
        private string ConsultarDatoConParametro(string consulta, string nombreParametro, string valor)
        {
            SqlCommand cmd = new SqlCommand(consulta, con);
            cmd.CommandType = CommandType.Text;
            cmd.Parameters.AddWithValue(nombreParametro, valor);
            bool abierta = false;
            // The connection is closed afterwards only if this method opened it, so a caller that
            // already holds con open keeps it open.
            if (con.State == ConnectionState.Closed)
            {
                con.Open();
                abierta = true;
            }
            try
            {
                return Convert.ToString(cmd.ExecuteScalar());
            }
            finally
            {
                if (abierta)
                {
                    con.Close();
                }
            }
        }

        /// <summary>
        /// Sets both date pickers to the current date and time and empties the invoice and
        /// payment-method panels of the payment detail tab.
        /// </summary>
        private void PreparacionesCobros()
        {
            dt_desdeC.SelectedDate = DateTime.Now;
            dt_hastaC.SelectedDate = DateTime.Now;

            sp_factura_cobro.Children.Clear();

            sp_formapago_cobro.Children.Clear();
        }

        /// <summary>
        /// Loads payments that have GPS coordinates into dgv_cobros. cmd2 returns the list for the
        /// picked date range; cmd returns a separate count that honours the collector filter but
        /// not the dates. The count appears in lbl_cant_mar_2C, and lbl_cant_mar_cobros gets the
        /// number of grid rows.
        /// </summary>
        private void CargarCobros()
        {
            lbl_cant_mar_cobros.Content = "Conectando a BD.";
            try
            {
                SqlCommand cmd = new SqlCommand();
                cmd.CommandType = CommandType.Text;
                cmd.Connection = con;

                SqlCommand cmd2 = new SqlCommand();
                cmd2.CommandType = CommandType.Text;
                cmd2.Connection = con;

                // The flag chooses between the unfiltered and the collector-filtered query pair.
                // The collector is resolved from its number by a subquery inside SQL, so the
                // trimmed text box value is the only input.
                if (_sw_filtro_cobrador_cobro == false)
                {
                    cmd.CommandText = @"SELECT count(NUMCOMPROBANTE) FROM COBRANZAS WHERE GPS_LATITUD IS NOT NULL AND GPS_LONGITUD IS NOT NULL";
                    // Column positions matter: dgv_cobros_SelectionChanged reads 0 CODCOBRANZA, 3
                    // the client surname (aliased CODCLIENTE), 4 MAX(FECGRA) (aliased FECHACOBRO),
                    // 6 NUMCOMPROBANTE, 7 latitude and 8 longitude. The date range itself filters
                    // on the FECHACOBRO column of COBRANZAS.
                    cmd2.CommandText = "SELECT MAX(CB.CODCOBRANZA) AS CODCOBRANZA, MAX(CB.CODCOMPROBANTE) AS CODCOMPROBANTE, MAX(CB.CODCOBRADOR) AS CODCOBRADOR, RTRIM(LTRIM(CL.APELLIDO)) AS CODCLIENTE, MAX(CB.FECGRA) AS FECHACOBRO, RTRIM(LTRIM(T.DESFORCOBRO)) AS CODFORCOBRO, CB.NUMCOMPROBANTE, MAX(CB.GPS_LATITUD) AS GPS_LATITUD, MAX(CB.GPS_LONGITUD) AS GPS_LONGITUD FROM COBRANZAS CB JOIN CLIENTES CL ON CB.CODCLIENTE = CL.CODCLIENTE JOIN TIPOFORMACOBRO T ON CB.CODFORCOBRO = T.CODFORCOBRO WHERE CB.FECHACOBRO >= @1 AND CB.FECHACOBRO <= @2 AND CB.GPS_LATITUD IS NOT NULL AND CB.GPS_LONGITUD IS NOT NULL GROUP BY CB.codcobranza, CB.NUMCOMPROBANTE, CL.NOMBRE, CL.APELLIDO, T.DESFORCOBRO ";
                }
                else
                {
                    // If more than one COBRADOR row has the same NUMCOBRADOR, the subquery returns
                    // several values and SQL Server raises an error. That error reaches the catch
                    // below as a message box.
                    cmd.CommandText = @"SELECT count(NUMCOMPROBANTE) FROM COBRANZAS WHERE GPS_LATITUD IS NOT NULL AND GPS_LONGITUD IS NOT NULL AND CODCOBRADOR = (SELECT CODCOBRADOR FROM COBRADOR WHERE NUMCOBRADOR = @numcobrador) ";
                    cmd.Parameters.AddWithValue("@numcobrador", txt_cobradorC.Text.Trim());
                    cmd2.CommandText = "SELECT MAX(CB.CODCOBRANZA) AS CODCOBRANZA, MAX(CB.CODCOMPROBANTE) AS CODCOMPROBANTE, MAX(CB.CODCOBRADOR) AS CODCOBRADOR, RTRIM(LTRIM(CL.APELLIDO)) AS CODCLIENTE, MAX(CB.FECGRA) AS FECHACOBRO, RTRIM(LTRIM(T.DESFORCOBRO)) AS CODFORCOBRO, CB.NUMCOMPROBANTE, MAX(CB.GPS_LATITUD) AS GPS_LATITUD, MAX(CB.GPS_LONGITUD) AS GPS_LONGITUD FROM COBRANZAS CB JOIN CLIENTES CL ON CB.CODCLIENTE = CL.CODCLIENTE JOIN TIPOFORMACOBRO T ON CB.CODFORCOBRO = T.CODFORCOBRO WHERE CB.FECHACOBRO >= @1 AND CB.FECHACOBRO <= @2 AND CB.GPS_LATITUD IS NOT NULL AND CB.GPS_LONGITUD IS NOT NULL AND CB.CODCOBRADOR = (SELECT CODCOBRADOR FROM COBRADOR WHERE NUMCOBRADOR = @numcobrador) GROUP BY CB.codcobranza, CB.NUMCOMPROBANTE, CL.NOMBRE, CL.APELLIDO, T.DESFORCOBRO ";
                    cmd2.Parameters.AddWithValue("@numcobrador", txt_cobradorC.Text.Trim());
                }

                // The date bounds are sent as parameters, taken from the date part of each
                // picker. The end date gets the time 23:59:59 so that payments made later on that
                // day are still included.
                cmd2.Parameters.AddWithValue("@1", (object)dt_desdeC.SelectedDate?.Date ?? DBNull.Value);
                // With no date picked, DBNull is sent, and comparing with NULL is never true in
                // SQL, so the list comes back empty.
                cmd2.Parameters.AddWithValue("@2", (object)dt_hastaC.SelectedDate?.Date.Add(new TimeSpan(23, 59, 59)) ?? DBNull.Value);

                if (con.State == ConnectionState.Closed)
                {
                    con.Open();
                }

                try
                {
                    // The HasRows probe decides which branch runs. The count query runs only when
                    // there are rows; otherwise the grid is cleared and the count shown is "0".
                    SqlDataReader rdr = cmd2.ExecuteReader();
                    DataTable dt_cobros = new DataTable();
                    if (rdr.HasRows)
                    {
                        rdr.Close();
                        SqlDataAdapter da = new SqlDataAdapter(cmd2);
                        da.Fill(dt_cobros);
                        dgv_cobros.ItemsSource = dt_cobros.DefaultView;

                        // This runs after the reader is closed and the adapter has finished,
                        // because both commands share the same connection.
                        lbl_cant_mar_2C.Content = cmd.ExecuteScalar();
                    }
                    else
                    {
                        rdr.Close();
                        dgv_cobros.ItemsSource = null;
                        lbl_cant_mar_2C.Content = "0";
                    }
                }
                catch (System.Exception excep)
                {
                    MessageBox.Show("Exception al ejecutar consultas de la BD: " + excep, "Error", MessageBoxButton.OK);
                }
                con.Close();

                // This is reached even after a query exception, since that is caught above. The
                // label then shows whatever rows the grid still holds. The outer catch handles
                // failures outside that inner try, such as opening the connection.
                lbl_cant_mar_cobros.Content = dgv_cobros.Items.Count;
                lbl_ultima_act.Text = DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss");
            }
            catch (System.Exception)
            {
                lbl_cant_mar_cobros.Content = "Error al conectar BD.";
            }
        }

        /// <summary>
        /// Handles selection of a payment in four stages: centre the map on the payment, list the
        /// invoices it settles, list its payment methods with their amounts, and show the
        /// difference between the two totals as change. Each query stage has its own catch, so a
        /// failing stage shows a message and the later stages still run.
        /// </summary>
        private void dgv_cobros_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                if (dgv_cobros.SelectedIndex != -1)
                {
                    if (Panel_der.Visibility == System.Windows.Visibility.Collapsed && chk_der_auto.IsChecked == true)
                    {
                        btn_mostrar_der_Click(null, null);
                    }

                    _tabdetalles.SelectedItem = _tabCobro;
                    _tabCobroC.SelectedItem = _subTabCobro;

                    //cabecera cobro
                    lbl_clientecobro.Text = (dgv_cobros.Items[dgv_cobros.SelectedIndex] as DataRowView).Row.ItemArray[3].ToString();


                    object y,x;
                    // Columns 7 and 8 are latitude and longitude. As in the notifications handler,
                    // a NULL coordinate turns into "" and skips the map move.
                    y = (dgv_cobros.Items[dgv_cobros.SelectedIndex] as DataRowView).Row.ItemArray[7];
                    if (y.ToString() != "")
                    {
                        x = (dgv_cobros.Items[dgv_cobros.SelectedIndex] as DataRowView).Row.ItemArray[8];
                        if (x.ToString() != "")
                        {
                            Location newLocation = new Location();
                            newLocation.Latitude = Convert.ToDouble(y);
                            newLocation.Longitude = Convert.ToDouble(x);

                            // Establece el centro del mapa en la ubicación calculada
                            myMap.Center = newLocation;

                            // Ajusta el nivel de zoom del mapa para resaltar la ubicación
                            myMap.ZoomLevel = 20;
                            Quitar_Ultima_Marca_Del_Mapa();
                            // The payment marker is labelled with the receipt number from column
                            // 6.
                            Formatear_Marca_para_el_mapa("SUPER_COBRO", (dgv_cobros.Items[dgv_cobros.SelectedIndex] as DataRowView).Row.ItemArray[6].ToString().Trim(), newLocation, 0);

                            MoverCursorAlCentroDelMapa();
                        }
                    }

                    //proceso de obtencion de datos facturas
                    int total_factura_carga = 0;
                    sp_factura_cobro.Children.Clear();
                    SqlCommand cmd = new SqlCommand();
                    cmd.CommandType = CommandType.Text;
                    // Lists the sale number, instalment and amount of every invoice affected by
                    // this collection, keyed by CODCOBRANZA from column 0.
                    cmd.CommandText = "SELECT V.NUMVENTA, F.CODNUMEROCUOTA, F.IMPORTE FROM FACTURAAFECTADA F JOIN VENTAS V ON V.CODVENTA = F.CODVENTA WHERE F.CODCOBRANZA = @codcobranza";
                    cmd.Parameters.AddWithValue("@codcobranza", (dgv_cobros.Items[dgv_cobros.SelectedIndex] as DataRowView).Row.ItemArray[0]);
                    cmd.Connection = con;
                    if (con.State == ConnectionState.Closed)
                    {
                        con.Open();
                    }
                    try
                    {
                        SqlDataReader rdr = cmd.ExecuteReader();
                        DataTable dt_facturas = new DataTable();
                        if (rdr.HasRows)
                        {
                            rdr.Close();
                            SqlDataAdapter da = new SqlDataAdapter(cmd);

                            da.Fill(dt_facturas);

                            foreach (DataRow row in dt_facturas.Rows)
                            {
                                StackPanel stack2 = new StackPanel();
                                stack2.Orientation = Orientation.Horizontal;

                                TextBlock tb1 = new TextBlock();
                                tb1.Text = row[0].ToString().Trim();
                                tb1.Width = 100;
                                tb1.Foreground = new SolidColorBrush(Colors.White);

                                TextBlock tb2 = new TextBlock();
                                tb2.Text = row[1].ToString().Trim();
                                tb2.Width = 50;
                                tb2.Foreground = new SolidColorBrush(Colors.White);

                                TextBlock tb3 = new TextBlock();
                                // The amount text depends on the culture used by ToString. With a
                                // comma decimal separator, 150000,00000 becomes 150000 before
                                // Ponerpuntos formats it.
                                tb3.Text = row[2].ToString().Trim().Replace(",00000", "");
                                tb3.Text = Ponerpuntos(tb3.Text);
                                tb3.Width = 125;
                                tb3.TextAlignment = TextAlignment.Right;
                                tb3.Foreground = new SolidColorBrush(Colors.White);

                                stack2.Children.Add(tb1);
                                stack2.Children.Add(tb2);
                                stack2.Children.Add(tb3);

                                sp_factura_cobro.Children.Add(stack2);

                                // The sum parses the displayed text with every '.' removed. A
                                // value that still has a fraction or another separator makes
                                // Convert.ToInt32 throw, which ends in the catch below and skips
                                // the remaining invoice rows.
                                total_factura_carga += Convert.ToInt32(tb3.Text.Replace(".", ""));
                            }
                            lbl_total_factura_cobro.Text = Ponerpuntos(total_factura_carga.ToString());
                        }
                        else
                        {
                            // When the collection has no affected invoices, the panel shows a
                            // single wrapping dark-red line and the total is left empty; it is
                            // shown as 0 further down.
                            rdr.Close();
                            sp_factura_cobro.Children.Clear();
                            lbl_total_factura_cobro.Text = "";
                            StackPanel stack2 = new StackPanel();
                            stack2.Orientation = Orientation.Horizontal;


                            TextBlock tb1 = new TextBlock();
                            tb1.Text = "OCURRIÓ UN ERROR AL CONSULTAR LAS FACTURAS";
                            
                            tb1.TextWrapping = TextWrapping.Wrap;
                            tb1.Foreground = new SolidColorBrush(Colors.DarkRed);


                            stack2.Children.Add(tb1);

                            sp_factura_cobro.Children.Add(stack2);

                        }

                    }
                    catch (System.Exception excep)
                    {
                        lbl_total_factura_cobro.Text = "";
                        MessageBox.Show("Exception al consultar las facturas!!: " + Environment.NewLine + excep, "Error", MessageBoxButton.OK);
                    }
                    con.Close();


                    //proceso de obtencion de datos formapago
                    int total_formapago_carga = 0;
                    sp_formapago_cobro.Children.Clear();

                    SqlCommand cmd3 = new SqlCommand();
                    cmd3.CommandType = CommandType.Text;
                    // The payment-method stage starts by listing the CODFORCOBRO values for this
                    // receipt number and CODCOBRANZA. @codforcobro is added up front as DBNull so
                    // the loop can set its value by name; the first query ignores it.
                    cmd3.CommandText = "SELECT CODFORCOBRO FROM COBRANZAS WHERE NUMCOMPROBANTE = @numcomprobante AND CODCOBRANZA = @codcobranza ";
                    cmd3.Parameters.AddWithValue("@numcomprobante", (dgv_cobros.Items[dgv_cobros.SelectedIndex] as DataRowView).Row.ItemArray[6].ToString().Trim());
                    cmd3.Parameters.AddWithValue("@codcobranza", (dgv_cobros.Items[dgv_cobros.SelectedIndex] as DataRowView).Row.ItemArray[0]);
                    cmd3.Parameters.AddWithValue("@codforcobro", DBNull.Value);
                    cmd3.Connection = con;
                    if (con.State == ConnectionState.Closed)
                    {
                        con.Open();
                    }
                    try
                    {
                        SqlDataReader rdr = cmd3.ExecuteReader();
                        DataTable dt_formaspago = new DataTable();
                        if (rdr.HasRows)
                        {
                            rdr.Close();
                            // The adapter is filled before the loop starts changing cmd3's
                            // CommandText, because it uses the same command object. Reordering
                            // these steps would make Fill run one of the loop's queries instead.
                            SqlDataAdapter da = new SqlDataAdapter(cmd3);

                            da.Fill(dt_formaspago);

                            foreach (DataRow row in dt_formaspago.Rows)
                            {
                                StackPanel stack2 = new StackPanel();
                                stack2.Orientation = Orientation.Horizontal;

                                TextBlock tb1 = new TextBlock();
                                // The same command is reused for each method, first for its
                                // description and then for its amount. If a scalar query returns
                                // no row, ToString() on null throws, and that is caught below.
                                cmd3.Parameters["@codforcobro"].Value = row[0];
                                cmd3.CommandText = "SELECT DESFORCOBRO FROM TIPOFORMACOBRO WHERE CODFORCOBRO = @codforcobro ";
                                tb1.Text = cmd3.ExecuteScalar().ToString().Trim();
                                tb1.Width = 100;
                                tb1.Foreground = new SolidColorBrush(Colors.White);

                                TextBlock tb2 = new TextBlock();
                                // This lookup filters by receipt number, CODCOBRANZA and payment
                                // method. ExecuteScalar returns the first matching row's amount.
                                cmd3.CommandText = "SELECT IMPORTECOBRO FROM COBRANZAS WHERE NUMCOMPROBANTE = @numcomprobante AND CODCOBRANZA = @codcobranza AND CODFORCOBRO = @codforcobro ";
                                // The amount is cleaned and formatted the same way as the invoice
                                // amounts, and summed below by the same dot-removal rule.
                                tb2.Text = cmd3.ExecuteScalar().ToString().Trim().Replace(",00000", "");
                                tb2.Text = Ponerpuntos(tb2.Text);
                                tb2.Width = 175;
                                tb2.TextAlignment = TextAlignment.Right;
                                tb2.Foreground = new SolidColorBrush(Colors.White);


                                stack2.Children.Add(tb1);
                                stack2.Children.Add(tb2);

                                sp_formapago_cobro.Children.Add(stack2);

                                total_formapago_carga += Convert.ToInt32(tb2.Text.Replace(".", ""));
                            }

                            lbl_total_formapago_cobro.Text = Ponerpuntos(total_formapago_carga.ToString());
                        }
                        else
                        {
                            rdr.Close();
                            sp_formapago_cobro.Children.Clear();
                            lbl_total_formapago_cobro.Text = "";
                        }

                    }
                    catch (System.Exception excep)
                    {
                        lbl_total_formapago_cobro.Text = "";
                        MessageBox.Show("Exception al consultar las formas de pago!!: " + Environment.NewLine + excep, "Error", MessageBoxButton.OK);
                    }
                    con.Close();


                    // The header fields are read again from the selected row: column 6 is the
                    // receipt number, 3 the client surname and 4 the date. This overwrites the
                    // client label set at the start.
                    string numcobro = (dgv_cobros.Items[dgv_cobros.SelectedIndex] as DataRowView).Row.ItemArray[6].ToString().Trim();
                    object cliente = (dgv_cobros.Items[dgv_cobros.SelectedIndex] as DataRowView).Row.ItemArray[3];
                    object fecha = (dgv_cobros.Items[dgv_cobros.SelectedIndex] as DataRowView).Row.ItemArray[4];

                    lbl_clientecobro.Text = cliente.ToString();
                    lbl_nrocobro.Text = numcobro;
                    lbl_fechacobro.Text = fecha.ToString();

                    // Empty totals from a failed or empty stage become "0", so the subtraction
                    // below parses both labels.
                    if (lbl_total_formapago_cobro.Text == "")
                    {
                        lbl_total_formapago_cobro.Text = "0";
                    }
                    if (lbl_total_factura_cobro.Text == "")
                    {
                        lbl_total_factura_cobro.Text = "0";
                    }

                    // The change is the payment-method total minus the invoice total. For example,
                    // methods 200.000 and invoices 150.000 lose their dots, giving 200000 − 150000
                    // = 50000, which is formatted again. An underpayment gives a negative value.
                    lbl_vueltocobro.Text = Ponerpuntos((Convert.ToInt32(lbl_total_formapago_cobro.Text.Replace(".", "")) - Convert.ToInt32(lbl_total_factura_cobro.Text.Replace(".", ""))).ToString());

                    // The "Gs " prefix is added only after the arithmetic, because the totals are
                    // parsed from these same labels just above.
                    lbl_total_factura_cobro.Text = "Gs " + lbl_total_factura_cobro.Text;
                    lbl_total_formapago_cobro.Text = "Gs " + lbl_total_formapago_cobro.Text;
                    lbl_vueltocobro.Text = "Gs " + lbl_vueltocobro.Text;
                }
            }
            catch (System.Exception ex)
            {
                // Catches failures outside the per-stage handlers, such as a coordinate conversion
                // or a header read, and shows the full exception text.
                MessageBox.Show("El mensaje de error:" + Environment.NewLine + ex.ToString(), "Error");
            }
        }
    }
}
